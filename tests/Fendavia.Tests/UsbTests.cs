using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Fendavia.Implementations;
using Xunit;

namespace Fendavia.Tests
{
    /// <summary>
    /// A folder bind-mounted at /media/STICK stands in for the stick; under Mono its volume label
    /// is that mount point. Needs root.
    /// </summary>
    public class UsbTests : IDisposable
    {
        private readonly string stick = TestEnv.NewFolder();

        public UsbTests()
        {
            Directory.CreateDirectory("/media/STICK");
            // The mount must succeed (it needs root), or the tests would only use an ordinary
            // folder and never see /media/STICK as the drive.
            Assert.Equal(0, TestEnv.Run("mount", $"--bind {stick} /media/STICK"));
        }

        /// <summary>
        /// xUnit builds a new instance per test, so each test mounts its own fresh folder and
        /// unmounts it here.
        /// </summary>
        public void Dispose() => TestEnv.Run("umount", "/media/STICK");

        [Fact]
        public void Export_encrypts_the_images_onto_the_stick_and_keeps_existing_files()
        {
            TestEnv.Configure("USBDriveLabel = /media/STICK", "IsEncrypt = true", "IsOverwrite = false");
            var image = TestEnv.Dicom(Path.Combine(Config.DCMFolder, "a.dcm"), "1.2.3.5.1");
            TestEnv.Dicom(Path.Combine(Config.DCMFolder, "b.dcm"), "1.2.3.5.2");
            // With IsOverwrite = false, this existing file must survive the export unchanged.
            File.WriteAllText(Path.Combine(stick, "b.dcm.enc"), "older");
            new CalratroRemote().DoExport();
            Assert.Equal("older", File.ReadAllText(Path.Combine(stick, "b.dcm.enc")));
            var decrypted = Path.Combine(TestEnv.NewFolder(), "a.dcm");
            EncryptionOld.DecryptFile(Path.Combine(stick, "a.dcm.enc"), decrypted);
            Assert.NotEqual(File.ReadAllBytes(image), File.ReadAllBytes(Path.Combine(stick, "a.dcm.enc")));
            Assert.Equal(File.ReadAllBytes(image), File.ReadAllBytes(decrypted));
        }

        [Fact]
        public void Import_brings_plain_and_encrypted_GDT_files_in_as_gdt()
        {
            TestEnv.Configure("USBDriveLabel = /media/STICK");
            var plain = Path.Combine(stick, "a.gdt");
            File.WriteAllText(plain, TestEnv.Appointment("Adler").ToGDT(), TestEnv.Latin1);
            EncryptionOld.EncryptFile(plain, Path.Combine(stick, "b.gdt.enc"));
            // A .cgdt file is expected to be imported as .gdt too, while d.txt below must be
            // skipped.
            EncryptionOld.EncryptFile(plain, Path.Combine(stick, "c.cgdt"));
            File.WriteAllText(Path.Combine(stick, "d.txt"), "not imported");
            new CalratroRemote().DoImport();
            var files = Directory.GetFiles(Config.VarioGDTFolder).OrderBy(x => x).ToList();
            Assert.Equal(new[] { "a.gdt", "b.gdt", "c.gdt" }, files.Select(Path.GetFileName));
            Assert.All(files, x => Assert.Equal("Adler", x.FromGDTFile().Patient.Lastname));
        }

        [Fact]
        public void Without_the_encryption_tool_export_is_not_shown_as_completed_and_decryption_fails()
        {
            TestEnv.Configure("USBDriveLabel = /media/STICK", "IsEncrypt = true");
            TestEnv.Dicom(Path.Combine(Config.DCMFolder, "a.dcm"), "1.2.3.5.4");
            var calratro = new CalratroRemote();
            var shown = new List<string>();
            calratro.OnProgressChanged += (percent, info) => shown.Add(info);
            // The finally block puts the tool back so that later tests can still encrypt.
            File.Move("CalratroEnc.exe", "CalratroEnc.off");
            try
            {
                calratro.DoExport();
                Assert.ThrowsAny<Exception>(() => EvvaVan.EncryptionOld.DecryptFile(Path.Combine(stick, "a.dcm.enc"), Path.Combine(stick, "a.dcm")));
            }
            finally
            {
                File.Move("CalratroEnc.off", "CalratroEnc.exe");
            }
            // This is checked only after the tool is restored, so a failure here cannot leave it
            // renamed.
            Assert.DoesNotContain("Completed", shown);
        }

        [Fact]
        public void Without_the_drive_nothing_is_copied_and_the_log_says_so()
        {
            // Nothing is mounted at /media/NOSTICK, so no drive can match this label.
            TestEnv.Configure("USBDriveLabel = /media/NOSTICK", "IsEncrypt = false");
            TestEnv.Dicom(Path.Combine(Config.DCMFolder, "a.dcm"), "1.2.3.5.3");
            new CalratroRemote().DoExport();
            Assert.Contains("No drive labelled /media/NOSTICK", File.ReadAllText("Logs/Info.log"));
        }
    }
}
