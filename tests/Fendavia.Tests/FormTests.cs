using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Fendavia.Implementations;
using Fendavia.ViewModel;
using Xunit;

namespace Fendavia.Tests
{
    public class FormTests
    {
        /// <summary>
        /// This searches nested controls too. A name that is not found throws because of the [0].
        /// </summary>
        private static T Find<T>(Form form, string name) where T : Control => (T)form.Controls.Find(name, true)[0];

        private static IEnumerable<ListEntry> Rows(Form form, string grid) => (IEnumerable<ListEntry>)Find<DataGridView>(form, grid).DataSource;

        [Fact]
        public void Main_window_starts_lists_what_it_finds_and_deletes_the_images()
        {
            TestEnv.Configure("StoreSCPPort = 11251");
            TestEnv.Dicom(Path.Combine(Config.DCMFolder, "a.dcm"), "1.2.3.7.1");
            Directory.CreateDirectory(Config.GDTFolder);
            File.WriteAllText(Path.Combine(Config.GDTFolder, "a.gdt"), TestEnv.Appointment("Adler").ToGDT(), TestEnv.Latin1);
            using (var frm = new frmMain())
            {
                frm.Show();
                // A successful echo proves that showing the window started the store service on
                // the configured port.
                Assert.Equal(0, TestEnv.Run("echoscu", "-aec CALRATRO 127.0.0.1 11251"));
                Assert.Single(Rows(frm, "dgvImages"));
                Assert.Single(Rows(frm, "dgvAppointments"));
                Find<Button>(frm, "btnDelImages").PerformClick();
                Assert.Empty(Directory.GetFiles(Config.DCMFolder));
                Assert.Empty(Rows(frm, "dgvImages"));
            }
        }

        private static void Settings(string port, string button)
        {
            using (var frm = new frmSettings_Remote())
            {
                frm.Show();
                Find<TextBox>(frm, "PortTxt").Text = port;
                // Clearing this box and then checking that IsOverwrite stays true shows whether
                // the form saved anything.
                Find<CheckBox>(frm, "chkOverwrite").Checked = false;
                Find<Button>(frm, button).PerformClick();
            }
        }

        [Fact]
        public void Settings_OK_saves_and_reapplies_the_port_and_Cancel_or_an_empty_port_keeps_it()
        {
            TestEnv.Configure("StoreSCPPort = 11261");
            var calratro = new CalratroRemote();
            calratro.DoConfigure();
            // OK with an empty port must save nothing, not even the checkbox.
            Settings("", "OKButton");
            Assert.True(Config.IsOverwrite);
            Settings("11262", "OKButton");
            // The form changes Config; only SaveConfig writes the ini.
            calratro.SaveConfig();
            Assert.Contains("StoreSCPPort = 11262", File.ReadAllText(TestEnv.Ini));
            Assert.Equal(0, TestEnv.Run("echoscu", "-aec CALRATRO 127.0.0.1 11262"));
            // Cancel must leave both Config and the file unchanged.
            Settings("11263", "CancelButton");
            Assert.Equal(11262, Config.StoreSCPPort);
            Assert.Contains("StoreSCPPort = 11262", File.ReadAllText(TestEnv.Ini));
        }
    }
}
