/*
 * Runs the remote workflow: DoConfigure loads settings, starts the DICOM store receiver and arms a
 * three-second timer. Each tick optionally exports images and imports GDT files, depending on the
 * config flags, then rereads both folders and pushes the fresh lists through OnListDataChange.
 * Export and import go through CopyAndShowCompleted, which logs failures and otherwise flashes a
 * completed state on the progress event. SaveConfig writes the settings and then reruns
 * DoConfigure.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System;
using System.Timers;
using Fendavia.Model;
using Fendavia.ViewModel;

namespace Fendavia.Implementations
{
    public class CalratroRemote : ICalratro
    {
        /// <summary>
        /// These hold the last loaded lists and are replaced on every GetImages or GetAppointments
        /// call.
        /// </summary>
        private IEnumerable<tblWorklist> Appointments;
        private IEnumerable<tblImage> Images;

        private static readonly string ApplicationName = "CalratroRemote";

        /// <summary>
        /// The empty delegate lets the event be raised with no subscriber attached, without a null
        /// check.
        /// </summary>
        public event Progress OnProgressChanged = delegate { };

        public event ListDataChanged OnListDataChange = delegate { };

        public void DoConfigure()
        {
            Config.GetConfig(ApplicationName);
            CommonDicom.StartStoreSCP();
            // Removing before adding keeps one handler when DoConfigure runs again from
            // SaveConfig, because removing a handler that is not attached does nothing.
            tmr.Elapsed -= Tmr_Elapsed;
            tmr.Elapsed += Tmr_Elapsed;
            tmr.Start();
        }

        System.Timers.Timer tmr = new System.Timers.Timer(3000);
        private void Tmr_Elapsed(object sender, ElapsedEventArgs e)
        {
            // The timer stops while work runs and restarts at the end, so a slow copy cannot
            // overlap the next tick. The next tick comes three seconds after the work finishes.
            tmr.Stop();


            if (Config.IsAutoSave)
            {
                // When both flags are set, the export runs before the import in the same tick.
                DoExport();
            }
            if (Config.IsAutoSend)
            {

                DoImport();
            }
            // Images that arrived and files that came in show without a click.
            OnListDataChange(GetImages(), "Images");
            OnListDataChange(GetAppointments(), "Appointments");
            tmr.Start();
        }

        public void DoExport()
        {
            CopyAndShowCompleted(() => Common.PutFilesToUSB(Config.USBDriveLabel, Config.DCMFolder, ReportProgress));
        }

        public void DoImport()
        {
            // Only files with these three endings are fetched.
            CopyAndShowCompleted(() => Common.GetFilesFromUSB(Config.USBDriveLabel, Config.VarioGDTFolder, ReportProgress, new[] { ".gdt", ".gdt.enc", ".cgdt" }));
        }

        private void CopyAndShowCompleted(Action copy)
        {
            try
            {
                copy();
            }
            catch (Exception ex)
            {
                // E.g. without the encryption tool: logged, and not shown as completed.
                Logger.Error(ex.Message);
                return;
            }
            // After each run that did not fail the bar shows 100 and "Completed" for half a second,
            // then resets to 0 with empty text.
            OnProgressChanged(100, "Completed");
            // This sleep blocks the calling thread, which is the timer thread during auto runs.
            Thread.Sleep(500);
            OnProgressChanged(0, "");
        }

        public IEnumerable<ListEntry> GetImages()
        {
            // Images are read from all subfolders, but appointments are read only from the top
            // folder.
            Images = ImageFactory.CreateImagesParallel(Config.DCMFolder, SearchOption.AllDirectories);
            return Common.Images2View(Images);
        }

        public void GetAppointments(DateTime start, DateTime end, string CallingAET)
        {

        }

        public IEnumerable<ListEntry> GetAppointments()
        {
            Appointments = AppointmentFactory.CreateAppointments(Config.GDTFolder, SearchOption.TopDirectoryOnly);
            return Common.Worklist2View(Appointments);
        }

        public void SaveConfig()
        {
            Config.SetConfig();
            DoConfigure();
        }

        public void DoLogging(string message, LogLevel level)
        {
            Logger.Log(message, level);
        }

        /// <summary>
        /// This method is passed to Common as the progress callback and forwards each report to
        /// OnProgressChanged.
        /// </summary>
        private void ReportProgress(int progress, string message)
        {
            OnProgressChanged(progress, message);
        }
    }
}
