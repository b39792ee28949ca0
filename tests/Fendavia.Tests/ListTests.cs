using System;
using System.IO;
using System.Linq;
using Fendavia.Implementations;
using Xunit;

namespace Fendavia.Tests
{
    public class ListTests
    {
        [Fact]
        public void Images_list_has_a_row_per_DICOM_file_under_DCMFolder()
        {
            TestEnv.Configure();
            TestEnv.Dicom(Path.Combine(Config.DCMFolder, "a.dcm"), "1.2.3.3.1", "Doe^John");
            // Subfolders are searched as well.
            TestEnv.Dicom(Path.Combine(Config.DCMFolder, "sub", "b.dcm"), "1.2.3.3.2", "Roe^Jane");
            // Files that are not DICOM give no row.
            File.WriteAllText(Path.Combine(Config.DCMFolder, "notes.txt"), "no DICOM");
            var rows = new CalratroRemote().GetImages().OrderBy(x => x.Lastname).ToList();
            Assert.Equal(new[] { "Doe", "Roe" }, rows.Select(x => x.Lastname));
            Assert.Equal(("John", "P1", "1.2.3.4"), (rows[0].Firstname, rows[0].PatID, rows[0].StudyInstanceUID));
            Assert.Equal(new DateTime(1970, 5, 15), rows[0].Birthdate);
            Assert.Equal(new DateTime(2026, 1, 2, 9, 30, 0), rows[0].ExamdateTime);
        }

        [Fact]
        public void Appointments_list_has_a_row_per_GDT_file_and_none_for_a_missing_folder()
        {
            TestEnv.Configure();
            var calratro = new CalratroRemote();
            // GDTFolder is not created yet, so this checks that a missing folder gives an empty
            // list.
            Assert.Empty(calratro.GetAppointments());
            Directory.CreateDirectory(Config.GDTFolder);
            File.WriteAllText(Path.Combine(Config.GDTFolder, "a.gdt"), TestEnv.Appointment("Adler").ToGDT(), TestEnv.Latin1);
            File.WriteAllText(Path.Combine(Config.GDTFolder, "b.gdt"), TestEnv.Appointment("Berger").ToGDT(), TestEnv.Latin1);
            // Only .gdt files count, even when the content looks like GDT.
            File.WriteAllText(Path.Combine(Config.GDTFolder, "c.txt"), "0138000notes\r\n");
            var rows = calratro.GetAppointments().OrderBy(x => x.Lastname).ToList();
            Assert.Equal(new[] { "Adler", "Berger" }, rows.Select(x => x.Lastname));
            Assert.Equal(new DateTime(2026, 3, 4, 10, 15, 0), rows[0].ExamdateTime);
        }

        [Fact]
        public void Worklist_entry_written_as_GDT_reads_back_equal()
        {
            TestEnv.Configure();
            var gdt = TestEnv.Appointment("Müller").ToGDT();
            // Each GDT line is a three-digit length, a four-digit field ID and the value.
            Assert.StartsWith("01380006302\r\n", gdt);
            // The length counts Latin-1 bytes plus CR LF, for example "01380006302" has 11 bytes,
            // and 11 + 2 = 13.
            Assert.All(gdt.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries), x => Assert.Equal(int.Parse(x.Substring(0, 3)), TestEnv.Latin1.GetByteCount(x) + 2));
            var file = Path.Combine(TestEnv.NewFolder(), "a.gdt");
            File.WriteAllText(file, gdt, TestEnv.Latin1);
            var back = file.FromGDTFile();
            Assert.Equal(("P1", "Müller", "Jürgen", "US"), (back.Patient.PatID, back.Patient.Lastname, back.Patient.Firstname, back.Modality));
            // 29 February checks that a leap-day birth date survives the round trip.
            Assert.Equal(new DateTime(1980, 2, 29), back.Patient.Birthdate);
            Assert.Equal(new DateTime(2026, 3, 4, 10, 15, 0), back.AppDateTime);
        }
    }
}
