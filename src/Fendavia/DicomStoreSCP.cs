/*
 * Runs a DICOM listener that answers C-ECHO and saves each C-STORE object as a file in
 * Config.DCMFolder. Start creates the server on Config.StoreSCPPort, and the server builds a
 * CStoreSCP for each incoming connection. That service first checks the called AE title against
 * Config.MyAET and picks transfer syntaxes per presentation context. It then writes each stored
 * instance under its SOP instance UID, with an extension chosen by modality. A write that would
 * land outside DCMFolder is refused. The port applies only when Start runs; other Config values
 * are read per call.
 */
using Dicom;
using Dicom.IO.Writer;
using Dicom.Log;
using Dicom.Network;
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace Fendavia
{
    class DicomStoreSCP
    {
        private class CStoreSCP : DicomService, IDicomServiceProvider, IDicomCStoreProvider, IDicomCEchoProvider
        {
            /// <summary>
            /// Offered for the Verification service only; uncompressed syntaxes only.
            /// </summary>
            private static readonly DicomTransferSyntax[] AcceptedTransferSyntaxes = new DicomTransferSyntax[]
           {
               DicomTransferSyntax.ExplicitVRLittleEndian,
               DicomTransferSyntax.ExplicitVRBigEndian,
               DicomTransferSyntax.ImplicitVRLittleEndian
           };

            /// <summary>
            /// Offered for every storage SOP class, so compressed objects can be received as well
            /// as uncompressed ones.
            /// </summary>
            private static readonly DicomTransferSyntax[] AcceptedImageTransferSyntaxes = new DicomTransferSyntax[]
           {
               // Lossless
               DicomTransferSyntax.JPEGLSLossless,
               DicomTransferSyntax.JPEG2000Lossless,
               DicomTransferSyntax.JPEGProcess14SV1,
               DicomTransferSyntax.JPEGProcess14,
               DicomTransferSyntax.RLELossless,
               // Lossy
               DicomTransferSyntax.JPEGLSNearLossless,
               DicomTransferSyntax.JPEG2000Lossy,
               DicomTransferSyntax.JPEGProcess1,
               DicomTransferSyntax.JPEGProcess2_4,
               // Uncompressed
               DicomTransferSyntax.ExplicitVRLittleEndian,
               DicomTransferSyntax.ExplicitVRBigEndian,
               DicomTransferSyntax.ImplicitVRLittleEndian
           };

            public CStoreSCP(INetworkStream stream, Encoding fallbackEncoding, Dicom.Log.Logger log)
                : base(stream, fallbackEncoding, log)
            {
            }

            public Task OnReceiveAssociationRequestAsync(DicomAssociation association)
            {
                // A case-sensitive comparison with the MyAET value current at association time, so
                // a changed title applies to the next association without a restart.
                if (association.CalledAE != Config.MyAET)
                {
                    return SendAssociationRejectAsync(
                        DicomRejectResult.Permanent,
                        DicomRejectSource.ServiceUser,
                        DicomRejectReason.CalledAENotRecognized);
                }

                foreach (var pc in association.PresentationContexts)
                {
                    // Contexts that are neither Verification nor a storage class get no accepted
                    // syntax here.
                    if (pc.AbstractSyntax == DicomUID.Verification)
                        pc.AcceptTransferSyntaxes(AcceptedTransferSyntaxes);
                    else if (pc.AbstractSyntax.StorageCategory != DicomStorageCategory.None)
                        pc.AcceptTransferSyntaxes(AcceptedImageTransferSyntaxes);
                }

                return SendAssociationAcceptAsync(association);
            }

            public Task OnReceiveAssociationReleaseRequestAsync()
            {
                return SendAssociationReleaseResponseAsync();
            }

            public void OnReceiveAbort(DicomAbortSource source, DicomAbortReason reason)
            {
            }

            public void OnConnectionClosed(Exception exception)
            {
            }

            public DicomCStoreResponse OnCStoreRequest(DicomCStoreRequest request)
            {
                // GetSingleValue throws when StudyInstanceUID or Modality is absent from the data
                // set.
                string StudyInstanceUID = request.Dataset.GetSingleValue<string>(DicomTag.StudyInstanceUID);
                string SOPInstanceUID = request.SOPInstanceUID.UID;
                string modality = request.Dataset.GetSingleValue<string>(DicomTag.Modality);
                var basePath = Path.GetFullPath(Config.DCMFolder);
                // GetFullPath resolves any ".." in the UID, so the check below sees where the file
                // would really go. For example, UID "1.2.3" with modality CT gives
                // "<DCMFolder>\1.2.3.dcm".
                var locationPath = Path.GetFullPath(Path.Combine(basePath, SOPInstanceUID) + GetExtension(modality));
                if (!IsInsideFolder(basePath, locationPath))
                {
                    return new DicomCStoreResponse(request, DicomStatus.ProcessingFailure);
                }
                // The folder is created on demand, so a deleted or never-created DCMFolder does
                // not fail the store.
                Directory.CreateDirectory(basePath);
                request.File.Save(locationPath);
                return new DicomCStoreResponse(request, DicomStatus.Success);
            }

            public void OnCStoreRequestException(string tempFileName, Exception e)
            {
            }

            public DicomCEchoResponse OnCEchoRequest(DicomCEchoRequest request)
            {
                return new DicomCEchoResponse(request, DicomStatus.Success);
            }

            private static bool IsInsideFolder(string folder, string fullPath)
            {
                var prefix = folder;
                // The trailing separator stops a sibling folder with the same prefix from passing.
                // For folder C:\DCM, the path C:\DCM2\x.dcm does not start with C:\DCM\ and is
                // rejected.
                if (!prefix.EndsWith(Path.DirectorySeparatorChar.ToString()) && !prefix.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
                    prefix += Path.DirectorySeparatorChar;
                return fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
            }

            private static string GetExtension(string modality)
            {
                // The modality is compared upper-cased, so "pr" also gets .pr. Anything other than
                // SR or PR is saved as .dcm.
                switch (modality.ToUpper())
                {
                    case "SR":
                        return ".sr";
                    case "PR":
                        return ".pr";
                    default:
                        return ".dcm";
                }
            }
        }
        private static IDicomServer server = null;
        public static void Start()
        {
            // A second Start stops and disposes the running server before creating a new one, so
            // it also rebinds to a changed StoreSCPPort.
            if (server == null)
            {
                server = DicomServer.Create<CStoreSCP>(Config.StoreSCPPort);
            }
            else
            {
                server.Stop();
                server.Dispose();
                server = DicomServer.Create<CStoreSCP>(Config.StoreSCPPort);
            }

        }
    }
}
