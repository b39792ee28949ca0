using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Fendavia.Implementations;
using Xunit;

namespace Fendavia.Tests
{
    public class ConfigTests
    {
        [Fact]
        public void New_settings_file_gives_the_defaults()
        {
            // With no settings file, GetConfig must write one holding the defaults.
            File.Delete(TestEnv.Ini);
            Config.GetConfig("CalratroRemote");
            Assert.True(File.Exists(TestEnv.Ini));
            Assert.Equal(121, Config.StoreSCPPort);
            Assert.Equal("DIMEXDATA", Config.USBDriveLabel);
            Assert.True(Config.IsEncrypt && Config.IsOverwrite && Config.IsShowDelImageButton);
            Assert.Empty(Config.MimicAETS);
        }

        [Fact]
        public void Every_change_persists_and_AETS_round_trips()
        {
            // An entry without an alias, such as C here, gives no node.
            TestEnv.Configure("AETS = A&B|C");
            Assert.Equal("A", Assert.Single(Config.MimicAETS).AET);
            Config.MimicAETS.Add(new AETNode() { AET = "C", AliasAET = "D" });
            Config.StoreSCPPort = 4242;
            Config.IsUseStudyDate = false;
            Config.SetConfig();
            // Changing the values after saving proves that the asserts below come from the
            // reloaded file and not from what is left in the static Config.
            Config.StoreSCPPort = 0;
            Config.IsUseStudyDate = true;
            Config.GetConfig("CalratroRemote");
            Assert.Equal(4242, Config.StoreSCPPort);
            Assert.False(Config.IsUseStudyDate);
            Assert.Equal("A&B|C&D", Config.AETS);
            Assert.Equal("D", Config.MimicAETS[1].AliasAET);
        }

        [Fact]
        public void DoLogging_writes_a_timestamped_line_per_level_also_from_several_threads()
        {
            File.Delete("Logs/Debug.log");
            new CalratroRemote().DoLogging("logged by the test", LogLevel.Debug);
            Assert.Matches(new Regex(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{4} logged by the test$", RegexOptions.Multiline), File.ReadAllText("Logs/Debug.log"));
            Parallel.For(0, 100, i => Logger.Debug("logged in parallel"));
            Assert.Equal(100, Regex.Matches(File.ReadAllText("Logs/Debug.log"), "logged in parallel").Count);
        }
    }
}
