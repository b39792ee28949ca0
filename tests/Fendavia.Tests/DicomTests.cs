using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Fendavia.Implementations;
using Fendavia.Model;
using Xunit;

namespace Fendavia.Tests
{
    public class DicomTests
    {
        [Fact]
        public void Store_service_saves_an_image_lists_it_and_answers_echo()
        {
            TestEnv.Configure("StoreSCPPort = 11211");
            var calratro = new CalratroRemote();
            var listed = new ManualResetEventSlim();
            // The Images list is refreshed asynchronously after a store, so the test waits on this
            // event rather than reading the list at once.
            calratro.OnListDataChange += (data, viewtype) => { if (viewtype == "Images" && data.Any()) listed.Set(); };
            calratro.DoConfigure();
            var file = TestEnv.Dicom(Path.Combine(TestEnv.NewFolder(), "in.dcm"), "1.2.3.2.1", "Smith^Anna");
            // storescu, echoscu and dump2dcm are dcmtk tools and must be on the PATH. CALRATRO is
            // the called AE that the service accepts.
            Assert.Equal(0, TestEnv.Run("storescu", $"-aec CALRATRO 127.0.0.1 11211 {file}"));
            // The stored file is named after its SOP instance UID.
            Assert.Equal(0, TestEnv.Run("dcmdump", Path.Combine(Config.DCMFolder, "1.2.3.2.1.dcm")));
            Assert.Contains("[Smith^Anna]", TestEnv.Output);
            Assert.True(listed.Wait(8000));
            Assert.Equal(0, TestEnv.Run("echoscu", "-aec CALRATRO 127.0.0.1 11211"));
        }

        [Fact]
        public void Store_service_rejects_another_called_AE()
        {
            TestEnv.Configure("StoreSCPPort = 11212");
            new CalratroRemote().DoConfigure();
            var file = TestEnv.Dicom(Path.Combine(TestEnv.NewFolder(), "in.dcm"), "1.2.3.2.2");
            // A nonzero exit means the association was rejected and nothing was sent.
            Assert.NotEqual(0, TestEnv.Run("storescu", $"-aec OTHER 127.0.0.1 11212 {file}"));
            Assert.Contains("Called AE Title Not Recognized", TestEnv.Output);
            // The folder may not exist at all when nothing was ever stored.
            Assert.False(Directory.Exists(Config.DCMFolder) && Directory.GetFiles(Config.DCMFolder).Any());
        }

        private static List<tblImage> Images(params string[] uids)
        {
            var folder = TestEnv.NewFolder();
            return uids.Select(uid => new tblImage() { Location = TestEnv.Dicom(Path.Combine(folder, uid + ".dcm"), uid), SOPInstanceUID = uid }).ToList();
        }

        [Fact]
        public void SendImages_marks_each_sent_image_and_deletes_its_file()
        {
            var inbox = TestEnv.NewFolder();
            var images = Images("1.2.3.9.1", "1.2.3.9.2");
            var percents = new List<int>();
            using (TestEnv.Serve("storescp", $"-od {inbox} 11231"))
                CommonDicom.SendImages(images, "PACS", "127.0.0.1", 11231, (percent, info) => percents.Add(percent));
            Assert.All(images, x => Assert.Equal(1, x.Status));
            Assert.All(images, x => Assert.False(File.Exists(x.Location)));
            Assert.Equal(2, Directory.GetFiles(inbox).Length);
            // There is one progress call per image, 1 of 2 giving 50 and 2 of 2 giving 100, then a
            // final 0.
            Assert.Equal(new[] { 50, 100, 0 }, percents);
        }

        [Fact]
        public void SendImages_leaves_the_files_when_no_server_listens()
        {
            var images = Images("1.2.3.9.3");
            // Nothing listens on this port, so the image keeps Status 0 and its file.
            CommonDicom.SendImages(images, "PACS", "127.0.0.1", 11232, null);
            Assert.Equal(0, images[0].Status);
            Assert.True(File.Exists(images[0].Location));
        }

        private static void WorklistFile(string path, string date, string name, string accession)
        {
            TestEnv.Dicom(path, "1.2.3.10." + accession, name, $"(0008,0050) SH [{accession}]", "(0032,1060) LO [EXAM6]", "(0040,1001) SH [RP454]", "(0040,0100) SQ", "(fffe,e000) -",
                "(0008,0060) CS [US]", "(0040,0001) AE [CALRATRO]", $"(0040,0002) DA [{date}]", "(0040,0003) TM [085607]", "(0040,0006) PN [SMITH]",
                "(0040,0007) LO [EXAM74]", "(0040,0009) SH [SPD3445]", "(fffe,e00d) -", "(fffe,e0dd) -");
        }

        [Fact]
        public void QueryWorklist_returns_the_entries_of_the_calling_AE_in_the_date_range()
        {
            var db = TestEnv.NewFolder();
            WorklistFile(Path.Combine(db, "WLAE", "a.wl"), "20260310", "Vivaldi^Antonio", "A1");
            WorklistFile(Path.Combine(db, "WLAE", "b.wl"), "20260311", "Bach^Johann", "A2");
            // wlmscpfs expects a file named lockfile in the AE folder.
            File.WriteAllText(Path.Combine(db, "WLAE", "lockfile"), "");
            List<tblWorklist> found;
            using (TestEnv.Serve("wlmscpfs", $"-dfp {db} 11241"))
                found = CommonDicom.QueryWorklist("WLAE", "127.0.0.1", 11241, new DateTime(2026, 3, 10), new DateTime(2026, 3, 10)).ToList();
            var wl = Assert.Single(found);
            Assert.Equal(("Vivaldi", "Antonio", "P1"), (wl.Patient.Lastname, wl.Patient.Firstname, wl.Patient.PatID));
            Assert.Equal(new DateTime(1970, 5, 15), wl.Patient.Birthdate);
            Assert.Equal("A1", wl.Study.AccessionNumber);
            Assert.Equal(("SPD3445", "EXAM74"), (wl.ScheduledProcedureStepID, wl.ScheduledProcedureStepDescr));
            Assert.Equal(("RP454", "EXAM6", "US"), (wl.RequestedProcedureID, wl.RequestedProcedureDescr, wl.Modality));
            Assert.Equal(new DateTime(2026, 3, 10, 8, 56, 7), wl.AppDateTime);
        }
    }
}
