/*
 * Declares the contract that a Calratro implementation offers its caller: import, export,
 * configuration, logging and list queries, plus the progress and list-change callback signatures
 * and the log levels it uses.
 */
using System;
using System.Collections.Generic;

namespace Fendavia
{
    public delegate void Progress(int percent, string info);

    public delegate void ListDataChanged(IEnumerable<ViewModel.ListEntry> data, string viewtype);

    public interface ICalratro
    {
        /// <summary>
        /// Raised with a percentage and a text while copy operations run.
        /// </summary>
        event Progress OnProgressChanged;

        void DoImport();

        void DoExport();

        void DoConfigure();

        void SaveConfig();

        void DoLogging(string message, LogLevel level);

        IEnumerable<ViewModel.ListEntry> GetImages();

        IEnumerable<ViewModel.ListEntry> GetAppointments();

        void GetAppointments(DateTime start, DateTime end, string CallingAET);
    }

    public enum LogLevel
    {
        Debug,
        Error,
        Info
    }
}
