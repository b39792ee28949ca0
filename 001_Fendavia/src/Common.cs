using System;
using System.ComponentModel;
using System.IO;
using System.Linq;

namespace Fendavia
{
    /// <summary>
    /// Process-wide settings held in static properties. GetConfig must run before SetConfig,
    /// because it sets CALRATRO, the INI file name.
    /// </summary>
    public class Config
    {


        public static string MyAET { get; set; }
        public static string MyAET_WL { get; set; }

        public static int StoreSCPPort { get; set; }

        public static int WorklistPort { get; set; }
        public static string RemoteAET { get; set; }
        public static string RemoteHost { get; set; }
        public static int RemotePort { get; set; }
        public static string RemoteAET_WL { get; set; }
        public static string RemoteHost_WL { get; set; }
        public static int RemotePort_WL { get; set; }

        public static string USBDriveLabel { get; set; }
        public static string DateFormat { get; set; }
        public static string TimeFormat { get; set; }
        public static string Temp { get; set; }
        public static bool IsAutoSend { get; set; }
        public static bool IsAutoSave { get; set; }
        public static bool IsAutoDeleteImages { get; set; }
        public static bool IsSkipPR { get; set; }
        public static bool IsShowDelWLButton { get; set; }
        public static bool IsShowDelImageButton { get; set; }
        public static bool IsOverwrite { get; set; }
        public static bool IsEncrypt { get; set; }
        public static bool IsUseStudyDate { get; set; }

        public static bool IsSendImagesOnImport { get; set; }
        public static string AETS { get; set; }

        public static string CALRATRO { get; private set; }

        public static string GDTFolder { get; set; }
        public static string DCMFolder { get; set; }
        public static string VarioGDTFolder { get; set; }

        public static BindingList<AETNode> MimicAETS { get; set; }

        /// <summary>
        /// AETS has the form "AET&amp;Alias|AET&amp;Alias". Any pair without exactly one '&amp;' is
        /// ignored, e.g. "A&amp;B|C" gives one node, A to B.
        /// </summary>
        private static void GetAets()
        {
            MimicAETS = new BindingList<AETNode>();
            foreach (var aet in AETS.Split('|'))
            {
                var kal = aet.Split('&');
                if (kal.Length == 2)
                {
                    MimicAETS.Add(new AETNode() { AET = kal[0], AliasAET = kal[1] });
                }
            }
        }

        private static void SetAets()
        {
            // Inverse of GetAets: two nodes A/B and C/D give "A&B|C&D".
            AETS = string.Join("|", MimicAETS.Select(x => x.AET + "&" + x.AliasAET).ToArray());
        }

        public static void GetConfig(string application = "CALRATRO")
        {
            CALRATRO = application;
            string configfile = System.IO.Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, CALRATRO + ".ini");
            // An empty INI file is created first, so Nini can load it and the defaults below
            // apply.
            if (!File.Exists(configfile))
            {
                using (var f = File.Create(configfile))
                { }
            }
            var source = new Nini.Config.IniConfigSource(configfile);
            var config = source.Configs["Global"];
            if (config is null)
                config = source.AddConfig("Global");
            MyAET_WL = config.GetString("MyAET_WL", "CALRATRO");
            MyAET = config.GetString("MyAET", "CALRATRO");
            RemoteAET = config.GetString("RemoteAET", "AET");
            RemoteHost = config.GetString("RemoteHost", "127.0.0.1");
            RemotePort = config.GetInt("RemotePort", 0);
            RemoteAET_WL = config.GetString("RemoteAET_WL", "WORKLIST");
            RemoteHost_WL = config.GetString("RemoteHost_WL", "127.0.0.1");
            RemotePort_WL = config.GetInt("RemotePort_WL", 3320);
            USBDriveLabel = config.GetString("USBDriveLabel", "DIMEXDATA");
            DateFormat = config.GetString("DateFormat", "yyyyMMdd");
            TimeFormat = config.GetString("TimeFormat", "HHmm");
            StoreSCPPort = config.GetInt("StoreSCPPort", 121);
            Temp = config.GetString("Temp", Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "Temp"));
            AETS = config.GetString("AETS", "");
            IsAutoSend = config.GetBoolean("IsAutoSend", false);
            IsAutoSave = config.GetBoolean("IsAutoSave", false);
            IsAutoDeleteImages = config.GetBoolean("IsAutoDeleteImages", false);
            IsSkipPR = config.GetBoolean("IsSkipPR", true);
            IsShowDelWLButton = config.GetBoolean("IsShowDelWLButton", true);
            IsShowDelImageButton = config.GetBoolean("IsShowDelImageButton", true);
            IsOverwrite = config.GetBoolean("IsOverwrite", true);
            IsEncrypt = config.GetBoolean("IsEncrypt", true);
            // The key is spelled "IsUeStudyDate", the same as in SetConfig, so existing files keep
            // their value.
            IsUseStudyDate = config.GetBoolean("IsUeStudyDate", true);
            WorklistPort = config.GetInt("WorklistPort", 0);
            GDTFolder = config.GetString("GDTFolder", System.IO.Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "GDT"));
            DCMFolder = config.GetString("DCMFolder", System.IO.Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "DCM"));
            IsSendImagesOnImport = config.GetBoolean("IsSendImagesOnImport", true);
            VarioGDTFolder = config.GetString("VarioGDTFolder", @"C:\Programs\VARIOSTORAGE\GDT");

            GetAets();
        }

        public static void SetConfig()
        {
            string configfile = System.IO.Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, CALRATRO + ".ini");
            if (!File.Exists(configfile))
            {
                using (var f = File.Create(configfile))
                { }
            }
            var source = new Nini.Config.IniConfigSource(configfile);
            var config = source.Configs["Global"];
            if (config is null)
                config = source.AddConfig("Global");
            config.Set("MyAET", MyAET);
            config.Set("MyAET_WL", MyAET_WL);
            config.Set("RemoteAET", RemoteAET);
            config.Set("RemoteHost", RemoteHost);
            config.Set("RemotePort", RemotePort);
            config.Set("RemoteAET_WL", RemoteAET_WL);
            config.Set("RemoteHost_WL", RemoteHost_WL);
            config.Set("RemotePort_WL", RemotePort_WL);
            config.Set("USBDriveLabel", USBDriveLabel);
            config.Set("DateFormat", DateFormat);
            config.Set("TimeFormat", TimeFormat);
            config.Set("StoreSCPPort", StoreSCPPort);
            config.Set("Temp", Temp);
            // AETS is rebuilt from MimicAETS before it is saved, so edits to the list are
            // persisted.
            SetAets();
            config.Set("AETS", AETS);
            config.Set("IsAutoSend", IsAutoSend);
            config.Set("IsAutoSave", IsAutoSave);
            config.Set("IsAutoDeleteImages", IsAutoDeleteImages);
            config.Set("IsSkipPR", IsSkipPR);
            config.Set("IsOverwrite", IsOverwrite);
            config.Set("IsShowDelWLButton", IsShowDelWLButton);
            config.Set("IsShowDelImageButton", IsShowDelImageButton);
            config.Set("IsUeStudyDate", IsUseStudyDate);
            config.Set("IsEncrypt", IsEncrypt);
            config.Set("WorklistPort", WorklistPort);
            config.Set("DCMFolder", DCMFolder);
            config.Set("GDTFolder", GDTFolder);
            config.Set("IsSendImagesOnImport", IsSendImagesOnImport);
            config.Set("VarioGDTFolder", VarioGDTFolder);
            // Only the Global section is written. IsSkipPR and the other flags round-trip through
            // the same keys that GetConfig reads.
            source.Save();

        }
    }

    public class AETNode
    {
        public string AET { get; set; }
        public string AliasAET { get; set; }
    }
}
