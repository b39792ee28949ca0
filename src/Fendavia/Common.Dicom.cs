/*
 * Moves DICOM data between this program and remote nodes. SendImages stores local image files on a
 * remote SCP with C-STORE. QueryWorklist pulls scheduled appointments with a modality worklist
 * C-FIND and maps them into tblWorklist objects. StartStoreSCP starts or restarts the local
 * storage listener. Both network calls queue their requests on a DicomClient, attach callbacks
 * that collect results or report progress, then block on SendAsync, and log network failures
 * through Logger instead of throwing them.
 */
using Dicom;
using Dicom.Network;
using Fendavia.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Fendavia
{
    public class CommonDicom
    {
        /// <summary>
        /// Sends images to a remote DICOM SCP
        /// </summary>
        public static void SendImages(IEnumerable<tblImage> images, string calledAET, string remoteHost, int remotePort, Action<int, string> progressCallback, string callingAET = "CALRATRO")
        {
            // With nothing to send it returns before any callback runs, so the final reset of
            // progress to 0 is not reported either.
            if (images == null || images.Count() == 0)
                return;
            var client = new DicomClient();
            var total = images.Count();
            int counter = 1;
            int sentcounter = 0;
            foreach (var im in images)
            {
                // Missing files and files still locked are skipped. They get no request and so no
                // response, and progress counts only responses.
                if (!System.IO.File.Exists(im.Location) || Common.IsFileInUse(im.Location))
                    continue;
                var request = new DicomCStoreRequest(im.Location);
                // Runs once per response. counter counts every response, successful or not, so
                // with total 4 the first response reports 1*100/4 = 25 and the fourth reports 100.
                request.OnResponseReceived = (DicomCStoreRequest req, DicomCStoreResponse response) =>
                {

                    if (response.Status == DicomStatus.Success)
                    {
                        // On success the tblImage with the same SOP instance UID gets Status 1 and
                        // its local file is deleted. Failed images keep both their file and their
                        // status.
                        images.FirstOrDefault(x => x.SOPInstanceUID == req.SOPInstanceUID.UID).Status = 1;
                        System.IO.File.Delete(im.Location);
                        sentcounter++;
                    }
                    progressCallback?.Invoke(counter++ * 100 / total, $"Image(s) sent {sentcounter}/{total}");
                };
                client.AddRequest(request);
            }
            try
            {
                // false turns TLS off, and 5000 is SendAsync's millisecond timeout. If ten minutes
                // pass, Wait returns without throwing and Release is still called.
                client.SendAsync(remoteHost, remotePort, false, callingAET, calledAET, 5000).Wait(new TimeSpan(0, 10, 0));
                client.Release(10000);
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message);
            }
            finally
            {
                // Reports 0 and an empty text once sending ends, even after an error, so a
                // progress display is reset.
                progressCallback?.Invoke(0, "");
            }
        }

        /// <summary>
        /// Queries the remote host for the work list
        /// </summary>
        public static IEnumerable<tblWorklist> QueryWorklist(string calledAET, string remoteHost, int remotePort, DateTime start, DateTime end, string callingAET = "CALRATRO")
        {
            // Because the method uses yield return, nothing here runs until the caller enumerates
            // the result, and each new enumeration sends the query again.
            List<DicomDataset> responses = new List<DicomDataset>();
            // Filters on the scheduled station AE title callingAET and on a scheduled start
            // between start and end. The empty string is the modality argument.
            DicomCFindRequest cfind = DicomCFindRequest.CreateWorklistQuery(
                null, null, callingAET, null, "", new DicomDateRange(start, end));
            // Collects every response's data set, including the final status response, whose data
            // set can be null and is skipped below.
            cfind.OnResponseReceived = (DicomCFindRequest rq, DicomCFindResponse rp) =>
            {
                responses.Add(rp.Dataset);
            };
            DicomClient client = new DicomClient();
            client.AddRequest(cfind);
            try
            {
                // A connection or association failure is only logged. The loop then maps whatever
                // responses arrived, possibly none.
                client.SendAsync(remoteHost, remotePort, false, callingAET, calledAET, 5000).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message);
            }

            foreach (var ds in responses)
            {
                if (ds == null)
                    continue;
                var procedureStepSq = ds.GetSequence(DicomTag.ScheduledProcedureStepSequence);
                if (procedureStepSq == null)
                    continue;
                tblWorklist wl = null;
                try
                {
                    // Only the first scheduled procedure step is used. An empty sequence throws
                    // here, and that entry is logged and skipped like any other mapping error.
                    var procedureStep = procedureStepSq.First();
                    ds.TryGetSequence(DicomTag.OtherPatientIDsSequence, out DicomSequence otherPatID);
                    // The default "^" gives an empty first and last name when PatientName is
                    // absent. A missing birth date becomes DateTime.MinValue.
                    var patname = new DicomPersonName(DicomTag.PatientName, ds.GetSingleValueOrDefault(DicomTag.PatientName, "^"));
                    var datetime = procedureStep.GetDateTime(DicomTag.ScheduledProcedureStepStartDate, DicomTag.ScheduledProcedureStepStartTime);
                    var birthdate = ds.GetSingleValueOrDefault(DicomTag.PatientBirthDate, DateTime.MinValue);
                    wl = new tblWorklist()
                    {
                        RequestedProcedureID = ds.GetSingleValueOrDefault(DicomTag.RequestedProcedureID, ""),
                        RequestedProcedureDescr = ds.GetSingleValueOrDefault(DicomTag.RequestedProcedureDescription, ""),
                        ScheduledProcedureStepID = procedureStep.GetSingleValueOrDefault(DicomTag.ScheduledProcedureStepID, ""),
                        ScheduledProcedureStepDescr = procedureStep.GetSingleValueOrDefault(DicomTag.ScheduledProcedureStepDescription, ""),
                        AppDateTime = datetime,
                        Modality = procedureStep.GetSingleValueOrDefault(DicomTag.Modality, ""),
                        BodyPart = ds.GetSingleValueOrDefault(DicomTag.BodyPartExamined, ""),
                        Study = new tblStudy
                        {
                            AccessionNumber = ds.GetSingleValueOrDefault(DicomTag.AccessionNumber, ""),
                            Anamnesis = ds.GetSingleValueOrDefault(DicomTag.StudyDescription, "")
                        },
                        Patient = new tblPatient
                        {
                            Birthdate = birthdate,
                            Firstname = patname.First,
                            Lastname = patname.Last,
                            PatID = ds.GetSingleValueOrDefault(DicomTag.PatientID, ""),
                            OtherPatID = otherPatID is null || otherPatID.Items.Count <= 0 ? "" : otherPatID.Items[0].GetString(DicomTag.PatientID),
                        }
                    };

                }
                catch (Exception ex)
                {
                    Logger.Error(ex.Message);
                    wl = null;
                }
                if (wl != null)
                    yield return wl;

            }

        }

        /// <summary>
        /// Calling this again stops the running listener and creates a new one; see
        /// DicomStoreSCP.Start.
        /// </summary>
        public static void StartStoreSCP()
        {
            DicomStoreSCP.Start();
        }

    }
}
