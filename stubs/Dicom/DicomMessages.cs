// Stand-in for fo-dicom, which no registry here serves: own code, with only the members that
// Fendavia calls. DIMSE messages for C-ECHO, C-STORE and C-FIND (PS3.7 9.3).
using System;

namespace Dicom.Network
{
    public abstract class DicomMessage
    {
        internal DicomDataset Command { get; set; } = new DicomDataset();

        public DicomDataset Dataset { get; internal set; }
    }

    public abstract class DicomRequest : DicomMessage
    {
        internal DicomRequest(DicomUID sopClass, ushort commandField, DicomTransferSyntax syntax)
        {
            Command.Add(DicomTag.AffectedSOPClassUID, sopClass.UID).Add(DicomTag.CommandField, commandField).Add(DicomTag.Priority, 0);
            Syntax = syntax;
        }

        internal DicomRequest()
        {
        }

        /// <summary>
        /// The transfer syntax that the client proposes for the data set.
        /// </summary>
        internal DicomTransferSyntax Syntax { get; }

        internal string SOPClassUID => Command.GetString(DicomTag.AffectedSOPClassUID);

        internal abstract void Respond(DicomDataset command, DicomDataset dataset);
    }

    public abstract class DicomResponse : DicomMessage
    {
        internal DicomResponse()
        {
        }

        /// <summary>
        /// The answer to a request received by a service: same class, instance and message ID.
        /// </summary>
        protected DicomResponse(DicomRequest request, DicomStatus status)
        {
            foreach (var key in new[] { DicomTag.AffectedSOPClassUID.Key, DicomTag.AffectedSOPInstanceUID.Key })
                if (request.Command.Items.TryGetValue(key, out var e))
                    Command.Items[key] = e;
            Command.Add(DicomTag.CommandField, (ushort)(request.Command.GetUShort(DicomTag.CommandField) | 0x8000))
                .Add(DicomTag.MessageIDBeingRespondedTo, request.Command.GetUShort(DicomTag.MessageID))
                .Add(DicomTag.Status, status.Code);
        }

        public DicomStatus Status => DicomStatus.Lookup(Command.GetUShort(DicomTag.Status));
    }

    public class DicomCEchoRequest : DicomRequest
    {
        internal override void Respond(DicomDataset command, DicomDataset dataset)
        {
        }
    }

    public class DicomCEchoResponse : DicomResponse
    {
        public DicomCEchoResponse(DicomCEchoRequest request, DicomStatus status) : base(request, status)
        {
        }
    }

    public class DicomCStoreRequest : DicomRequest
    {
        public DicomCStoreRequest(string fileName) : this(DicomFile.Open(fileName))
        {
        }

        private DicomCStoreRequest(DicomFile file)
            : base(new DicomUID(file.Dataset.GetString(DicomTag.SOPClassUID)), 0x0001, file.TransferSyntax)
        {
            File = file;
            Dataset = file.Dataset;
            Command.Add(DicomTag.AffectedSOPInstanceUID, file.Dataset.GetString(DicomTag.SOPInstanceUID));
        }

        /// <summary>
        /// A request received by a service, its data set read in the accepted syntax.
        /// </summary>
        internal DicomCStoreRequest(DicomDataset command, DicomDataset dataset, DicomTransferSyntax syntax)
        {
            Command = command;
            Dataset = dataset;
            File = DicomFile.Create(dataset, SOPClassUID, SOPInstanceUID.UID, syntax);
        }

        public DicomFile File { get; }

        public DicomUID SOPInstanceUID => new DicomUID(Command.GetString(DicomTag.AffectedSOPInstanceUID));

        public Action<DicomCStoreRequest, DicomCStoreResponse> OnResponseReceived { get; set; }

        internal override void Respond(DicomDataset command, DicomDataset dataset) =>
            OnResponseReceived?.Invoke(this, new DicomCStoreResponse { Command = command });
    }

    public class DicomCStoreResponse : DicomResponse
    {
        internal DicomCStoreResponse()
        {
        }

        public DicomCStoreResponse(DicomCStoreRequest request, DicomStatus status) : base(request, status)
        {
        }
    }

    public class DicomCFindRequest : DicomRequest
    {
        private DicomCFindRequest() : base(DicomUID.ModalityWorklistInformationModelFIND, 0x0020, DicomTransferSyntax.ImplicitVRLittleEndian)
        {
        }

        public Action<DicomCFindRequest, DicomCFindResponse> OnResponseReceived { get; set; }

        /// <summary>
        /// A modality worklist query (PS3.4 K.6.1.2.2) for one station, one modality and a range of
        /// scheduled dates, asking back the keys that the worklist entries are built from.
        /// </summary>
        public static DicomCFindRequest CreateWorklistQuery(string patientId = null, string patientName = null, string stationAE = null, string stationName = null, string modality = null, DicomDateRange scheduledDateTime = null)
        {
            var step = new DicomDataset()
                .Add(DicomTag.ScheduledStationAETitle, stationAE)
                .Add(DicomTag.ScheduledStationName, stationName)
                .Add(DicomTag.Modality, modality)
                .Add(DicomTag.ScheduledProcedureStepStartDate, scheduledDateTime?.ToString())
                .Add(DicomTag.ScheduledProcedureStepStartTime, "")
                .Add(DicomTag.ScheduledProcedureStepID, "")
                .Add(DicomTag.ScheduledProcedureStepDescription, "");
            var request = new DicomCFindRequest();
            request.Dataset = new DicomDataset()
                .Add(DicomTag.PatientID, patientId)
                .Add(DicomTag.PatientName, patientName)
                .Add(DicomTag.PatientBirthDate, "")
                .Add(DicomTag.AccessionNumber, "")
                .Add(DicomTag.RequestedProcedureID, "")
                .Add(DicomTag.RequestedProcedureDescription, "")
                .Add(DicomTag.ScheduledProcedureStepSequence, new DicomSequence(step));
            return request;
        }

        internal override void Respond(DicomDataset command, DicomDataset dataset) =>
            OnResponseReceived?.Invoke(this, new DicomCFindResponse { Command = command, Dataset = dataset });
    }

    public class DicomCFindResponse : DicomResponse
    {
    }
}
