using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Fendavia.Model;
using Xunit;

// Config is static and the store service listens once per process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Fendavia.Tests
{
    internal static class TestEnv
    {
        /// <summary>
        /// This is the ini next to the test binaries, which Config.GetConfig("CalratroRemote")
        /// reads and writes.
        /// </summary>
        internal static readonly string Ini = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CalratroRemote.ini");
        /// <summary>
        /// Code page 28591 is ISO-8859-1. GDT files are written in it so that umlauts take one byte
        /// each.
        /// </summary>
        internal static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
        internal static string Output;

        internal static string NewFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "fendavia-tests", Guid.NewGuid().ToString("N"))).FullName;

        /// <summary>
        /// Writes CalratroRemote.ini with new, not yet created folders and the given lines, and reads it.
        /// </summary>
        internal static void Configure(params string[] lines)
        {
            var root = NewFolder();
            // Each call gets a fresh root whose subfolders do not exist yet, so tests start empty
            // and can check the missing-folder case.
            File.WriteAllLines(Ini, new[] { "[Global]", $"DCMFolder = {root}/DCM", $"GDTFolder = {root}/GDT", $"VarioGDTFolder = {root}/Vario" }.Concat(lines));
            Config.GetConfig("CalratroRemote");
        }

        internal static int Run(string tool, string args)
        {
            var p = Process.Start(new ProcessStartInfo(tool, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            Output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            p.WaitForExit();
            return p.ExitCode;
        }

        /// <summary>
        /// Starts a dcmtk server on 127.0.0.1; disposing it stops it.
        /// </summary>
        internal static Server Serve(string tool, string args)
        {
            var server = new Server { Process = Process.Start(new ProcessStartInfo(tool, args) { UseShellExecute = false }) };
            // There is no readiness check, so the test waits a fixed second for the server to
            // start listening.
            Thread.Sleep(1000);
            return server;
        }

        internal sealed class Server : IDisposable
        {
            internal Process Process;

            public void Dispose()
            {
                Process.Kill();
                Process.WaitForExit();
            }
        }

        /// <summary>
        /// A DICOM file made with dump2dcm, in explicit VR little endian.
        /// </summary>
        internal static string Dicom(string path, string uid, string name = "Doe^John", params string[] more)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // dump2dcm resolves the =SecondaryCaptureImageStorage name to its UID. The fixed
            // values here are the ones that ListTests and DicomTests assert.
            File.WriteAllLines(path + ".dump", new[] { "(0008,0016) UI =SecondaryCaptureImageStorage", $"(0008,0018) UI [{uid}]", "(0008,0020) DA [20260102]",
                "(0008,0030) TM [093000]", "(0008,0060) CS [OT]", $"(0010,0010) PN [{name}]", "(0010,0020) LO [P1]", "(0010,0030) DA [19700515]",
                "(0020,000d) UI [1.2.3.4]" }.Concat(more));
            Assert.Equal(0, Run("dump2dcm", $"-g {path}.dump {path}"));
            File.Delete(path + ".dump");
            return path;
        }

        /// <summary>
        /// These fixed values are the ones the GDT tests expect to read back.
        /// </summary>
        internal static tblWorklist Appointment(string name) => new tblWorklist()
        {
            AppDateTime = new DateTime(2026, 3, 4, 10, 15, 0),
            Modality = "US",
            Patient = new tblPatient() { PatID = "P1", Lastname = name, Firstname = "Jürgen", Birthdate = new DateTime(1980, 2, 29) }
        };
    }
}
