/*
 * Appends timestamped lines to one file per log level, such as Error.log, Debug.log and Info.log,
 * in a Logs folder. All writes go through one lock.
 */
using Dicom.Log;
using System;
using System.IO;
using System.Text;

namespace Fendavia
{

    public class Logger
    {
        private static object locker = new object();
        /// <summary>
        /// Relative to the current working directory, not the application folder, so the log
        /// location follows where the process was started.
        /// </summary>
        private static readonly string LogFolder = @".\Logs";
        static Logger()
        {
            if (!Directory.Exists(LogFolder))
                Directory.CreateDirectory(LogFolder);
        }
        public static void Log(string message, LogLevel level)
        {
            ThreadSafeWrite(Path.Combine(LogFolder, level.ToString() + ".log"), message);
        }

        public static void Error(string message)
        {
            Log(message, LogLevel.Error);
        }

        public static void Debug(string message)
        {
            Log(message, LogLevel.Debug);
        }

        public static void Info(string message)
        {
            Log(message, LogLevel.Info);
        }
        private static void ThreadSafeWrite(string filename, string message)
        {
            // The lock guards the open as well as the write, so concurrent callers take turns with
            // the file.
            lock (locker)
            using (FileStream fs = new FileStream(filename, FileMode.Append, FileAccess.Write, FileShare.Read))
            {
                using (StreamWriter writer = new StreamWriter(fs, Encoding.UTF8))
                {
                    try
                    {
                        // Only the write is guarded here; an exception while opening the file
                        // reaches the caller.
                        writer.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.ffff") + " " + message);
                    }
                    catch { }

                }
            }
        }
    }
}
