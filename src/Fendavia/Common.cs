/*
 * Holds the program's settings and the file-level helpers built on them. Config loads every
 * setting from an INI file in the application folder into static properties (GetConfig) and writes
 * them all back (SetConfig). Common and the store listener read those properties at call time, so
 * a changed value applies on its next read. Common copies image files to a USB drive and GDT files
 * from one, found by volume label. It also turns image data sets and worklist entries into
 * ListEntry rows for the views, and converts worklist entries to and from GDT text using one fixed
 * encoding.
 */
using Dicom;
using Fendavia.Model;
using Fendavia.ViewModel;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;

namespace Fendavia
{
    /// <summary>
    /// Process-wide settings held in static properties. GetConfig must run before SetConfig,
    /// because it sets CALRATRO, the INI file name.
    /// </summary>
    public class Config
    {


        /// <summary>
        /// The called AE title the store listener accepts. Associations addressed to any other
        /// title are rejected.
        /// </summary>
        public static string MyAET { get; set; }
        public static string MyAET_WL { get; set; }

        /// <summary>
        /// The port the store listener binds to. A change takes effect on the next
        /// DicomStoreSCP.Start.
        /// </summary>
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
        /// <summary>
        /// MimicAETS in flat form: each pair is written as AET&amp;Alias and pairs are separated by
        /// |. GetAets and SetAets convert between the two forms.
        /// </summary>
        public static string AETS { get; set; }

        /// <summary>
        /// INI file base name, set only by GetConfig.
        /// </summary>
        public static string CALRATRO { get; private set; }

        public static string GDTFolder { get; set; }
        public static string DCMFolder { get; set; }
        public static string VarioGDTFolder { get; set; }

        public static BindingList<AETNode> MimicAETS { get; set; }

        private static void GetAets()
        {
            MimicAETS = new BindingList<AETNode>();
            // Example: "A&B|C&D|E" gives two nodes, A/B and C/D. E has no alias and is dropped,
            // and an empty AETS gives an empty list.
            foreach (var aet in AETS.Split('|'))
            {
                var pair = aet.Split('&');
                if (pair.Length == 2)
                {
                    MimicAETS.Add(new AETNode() { AET = pair[0], AliasAET = pair[1] });
                }
            }
        }

        private static void SetAets()
        {
            // Inverse of GetAets. An AET or alias containing & or | would split differently on the
            // next GetAets.
            AETS = string.Join("|", MimicAETS.Select(x => x.AET + "&" + x.AliasAET).ToArray());
        }

        public static void GetConfig(string application = "CALRATRO")
        {
            CALRATRO = application;
            // The INI lives in the application base folder, not the working directory. A missing
            // file is created empty so Nini can open it, and every key then falls back to the
            // default given below.
            string configfile = System.IO.Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, CALRATRO + ".ini");
            if (!File.Exists(configfile))
            {
                using (File.Create(configfile))
                { }
            }
            var source = new Nini.Config.IniConfigSource(configfile);
            var config = source.Configs["Global"];
            // A missing Global section is added only in memory here; it reaches disk only through
            // SetConfig.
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
            // The key is spelled IsUeStudyDate here and in SetConfig. Both must change together,
            // or saved values stop being read back.
            IsUseStudyDate = config.GetBoolean("IsUeStudyDate", true);
            WorklistPort = config.GetInt("WorklistPort", 0);
            GDTFolder = config.GetString("GDTFolder", System.IO.Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "GDT"));
            DCMFolder = config.GetString("DCMFolder", System.IO.Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "DCM"));
            IsSendImagesOnImport = config.GetBoolean("IsSendImagesOnImport", true);
            VarioGDTFolder = config.GetString("VarioGDTFolder", @"C:\Programs\VARIOSTORAGE\GDT");

            // MimicAETS is rebuilt from AETS on every load, which discards unsaved edits to the
            // list.
            GetAets();
        }

        public static void SetConfig()
        {
            string configfile = System.IO.Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, CALRATRO + ".ini");
            if (!File.Exists(configfile))
            {
                using (File.Create(configfile))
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
            // SetAets folds the current MimicAETS into AETS first, so edits made to the bound list
            // are what gets saved.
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
            // Nothing reaches disk until this Save.
            source.Save();

        }
    }

    /// <summary>
    /// One AET and alias pair in Config.MimicAETS.
    /// </summary>
    public class AETNode
    {
        public string AET { get; set; }
        public string AliasAET { get; set; }
    }

    /// <summary>
    /// Files, the USB drive, the list views and GDT.
    /// </summary>
    public static class Common
    {
        /// <summary>
        /// Used both to count bytes for each GDT line's length prefix and to read GDT files, so the
        /// prefix written matches what Gdt2Worklist reads.
        /// </summary>
        private static readonly Encoding GdtEncoding = Encoding.GetEncoding(28591);

        /// <summary>
        /// True while the file cannot be opened exclusively, e.g. while it is still being written.
        /// </summary>
        public static bool IsFileInUse(string path)
        {
            try
            {
                // A missing file raises FileNotFoundException, which is an IOException, so it also
                // reports as in use. Other exceptions, such as UnauthorizedAccessException,
                // propagate.
                using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                    return false;
            }
            catch (IOException)
            {
                return true;
            }
        }

        /// <summary>
        /// The ready drive whose volume label is the given one; under Mono a drive's label is its
        /// mount point. Null, and a line in the log, when there is none.
        /// </summary>
        private static DriveInfo GetUSBDrive(string label)
        {
            // When several ready drives share the label, the first one listed is used.
            var drive = DriveInfo.GetDrives().FirstOrDefault(x => x.IsReady && x.VolumeLabel == label);
            if (drive == null)
                Logger.Info($"No drive labelled {label}: nothing copied");
            return drive;
        }

        /// <summary>
        /// Copies each file under folder that is not in use to the root of the drive, encrypted as
        /// its name + ".enc" when IsEncrypt.
        /// </summary>
        public static void PutFilesToUSB(string label, string folder, Progress progress)
        {
            var drive = GetUSBDrive(label);
            // A missing source folder returns silently, without the log line that a missing drive
            // gets.
            if (drive == null || !Directory.Exists(folder))
                return;
            // Files in subfolders are included but land flat in the drive root under their file
            // name. Same-named files from different subfolders therefore share one target: with
            // IsOverwrite the last one copied wins, otherwise the first one stays.
            var files = Directory.GetFiles(folder, "*.*", SearchOption.AllDirectories).Where(x => !IsFileInUse(x)).ToList();
            CopyFiles(files, x => Path.Combine(drive.RootDirectory.FullName, Path.GetFileName(x) + (Config.IsEncrypt ? ".enc" : "")), (source, target) =>
            {
                // Both branches write the target, but CopyFiles reaches this for an existing
                // target only when IsOverwrite is set.
                if (Config.IsEncrypt)
                    EncryptionOld.EncryptFile(source, target);
                else
                    File.Copy(source, target, true);
            }, progress, "Image(s) exported");
        }

        /// <summary>
        /// Brings the files in the root of the drive that end in one of the extensions into
        /// folder; all but plain ".gdt" files are decrypted, and each lands under its name with
        /// ".gdt".
        /// </summary>
        public static void GetFilesFromUSB(string label, string folder, Progress progress, string[] extensions)
        {
            var drive = GetUSBDrive(label);
            if (drive == null)
                return;
            // The folder is created if missing. Only the drive root is searched, not its
            // subfolders, and extensions match case-insensitively as name endings, so ".gdt" also
            // matches "X.GDT".
            Directory.CreateDirectory(folder);
            var files = drive.RootDirectory.GetFiles().Select(x => x.FullName).Where(x => extensions.Any(e => x.EndsWith(e, StringComparison.OrdinalIgnoreCase))).ToList();
            // Target names: "P1.gdt.enc" drops ".enc" and becomes "P1.gdt", "P2.dat.enc" becomes
            // "P2.gdt", and a plain "P3.gdt" stays "P3.gdt". Sources that map to the same name
            // share one target under the IsOverwrite rule.
            CopyFiles(files, x => Path.Combine(folder, Path.ChangeExtension(x.EndsWith(".enc", StringComparison.OrdinalIgnoreCase) ? Path.GetFileNameWithoutExtension(x) : Path.GetFileName(x), ".gdt")), (source, target) =>
            {
                // Any source not ending in .gdt is decrypted, whatever its extension, so the
                // extensions passed in decide what is treated as encrypted.
                if (source.EndsWith(".gdt", StringComparison.OrdinalIgnoreCase))
                    File.Copy(source, target, true);
                else
                    EncryptionOld.DecryptFile(source, target);
            }, progress, "File(s) imported");
        }

        /// <summary>
        /// A file already at the target is replaced only when IsOverwrite. Progress per file, as
        /// in SendImages.
        /// </summary>
        private static void CopyFiles(List<string> files, Func<string, string> target, Action<string, string> copy, Progress progress, string text)
        {
            // Example with 3 files: progress reports 33, 66 and 100, including files skipped
            // because their target exists. An empty list reports nothing, and an exception from
            // copy ends the loop and reaches the caller.
            for (int i = 0; i < files.Count; i++)
            {
                var to = target(files[i]);
                if (Config.IsOverwrite || !File.Exists(to))
                    copy(files[i], to);
                progress?.Invoke((i + 1) * 100 / files.Count, $"{text} {i + 1}/{files.Count}");
            }
        }

        /// <summary>
        /// One entry per image whose data set can be read.
        /// </summary>
        public static IEnumerable<ListEntry> Images2View(IEnumerable<tblImage> images)
        {
            // ToList opens and parses every file now, not when the result is enumerated. Missing
            // or unreadable files are dropped, so there can be fewer entries than images.
            return images.Select(x => x.GetDataset()).Where(x => x != null).Select(ds =>
            {
                // A missing PatientName gives empty names, and a missing birth date gives
                // DateTime.MinValue.
                var name = new DicomPersonName(DicomTag.PatientName, ds.GetSingleValueOrDefault(DicomTag.PatientName, "^"));
                return new ListEntry()
                {
                    PatID = ds.GetSingleValueOrDefault(DicomTag.PatientID, ""),
                    Lastname = name.Last,
                    Firstname = name.First,
                    OtherPatID = ds.GetSingleValueOrDefault(DicomTag.OtherPatientIDs, ""),
                    Birthdate = ds.GetSingleValueOrDefault(DicomTag.PatientBirthDate, DateTime.MinValue),
                    ExamdateTime = ds.GetDateTime(DicomTag.StudyDate, DicomTag.StudyTime),
                    Sex = ds.GetSingleValueOrDefault(DicomTag.PatientSex, ""),
                    StudyInstanceUID = ds.GetSingleValueOrDefault(DicomTag.StudyInstanceUID, "")
                };
            }).ToList();
        }

        /// <summary>
        /// One entry per appointment; the null that a missing folder gives is skipped.
        /// </summary>
        public static IEnumerable<ListEntry> Worklist2View(IEnumerable<tblWorklist> worklist)
        {
            // Each entry needs a non-null Patient. Sex and StudyInstanceUID stay null for worklist
            // rows.
            return worklist.Where(x => x != null).Select(x => new ListEntry()
            {
                PatID = x.Patient.PatID,
                Lastname = x.Patient.Lastname,
                Firstname = x.Patient.Firstname,
                OtherPatID = x.Patient.OtherPatID,
                Birthdate = x.Patient.Birthdate,
                ExamdateTime = x.AppDateTime
            }).ToList();
        }

        /// <summary>
        /// GDT text, one field a line as LLLFFFFcontent and CR LF, LLL being the whole line's
        /// length in bytes. An empty value gives no line.
        /// </summary>
        public static string Worklist2GDT(tblWorklist wl)
        {
            // Example: PatID "12345" is 5 bytes, so its line length is 5 + 9 = 14 and the line
            // reads "014300012345". The 8000 line with 6302 always comes first.
            var sb = new StringBuilder();
            sb.AppendLineEx(GdtLine("8000", "6302"));
            sb.AppendLineEx(GdtLine("3000", wl.Patient.PatID));
            sb.AppendLineEx(GdtLine("3101", wl.Patient.Lastname));
            sb.AppendLineEx(GdtLine("3102", wl.Patient.Firstname));
            // A DateTime.MinValue birth date is not empty text, so it still produces a 3103 line
            // formatted with DateFormat.
            sb.AppendLineEx(GdtLine("3103", wl.Patient.Birthdate.ToString(Config.DateFormat)));
            sb.AppendLineEx(GdtLine("6200", wl.AppDateTime.ToString(Config.DateFormat)));
            sb.AppendLineEx(GdtLine("6201", wl.AppDateTime.ToString(Config.TimeFormat)));
            sb.AppendLineEx(GdtLine("8402", wl.Modality));
            // AppendLine uses Environment.NewLine, so on a system whose newline is LF alone this
            // replacement makes every line end in CR LF, which the length prefix counts.
            return sb.ToString().Replace(Environment.NewLine, "\r\n");
        }

        private static string GdtLine(string field, string content)
        {
            // Null tells AppendLineEx to skip the field.
            if (string.IsNullOrEmpty(content))
                return null;
            // 9 is 3 length digits, 4 field digits and the 2 bytes of CR LF. Content over 990
            // bytes makes the prefix four digits long.
            return (GdtEncoding.GetByteCount(content) + 9).ToString("000") + field + content;
        }

        /// <summary>
        /// Reads a GDT file; unknown fields are skipped. Null when it has no patient ID (3000)
        /// and so is no GDT.
        /// </summary>
        public static tblWorklist Gdt2Worklist(string file)
        {
            // Lines under 7 characters can't hold a length and a field ID, so they are dropped.
            // The field ID is characters 3 to 6 and the content is the rest. A repeated field
            // keeps its first value, and ReadAllLines has already stripped CR LF.
            var fields = File.ReadAllLines(file, GdtEncoding).Where(x => x.Length >= 7).GroupBy(x => x.Substring(3, 4)).ToDictionary(x => x.Key, x => x.First().Substring(7));
            if (!fields.ContainsKey("3000"))
                return null;
            // Absent fields read as empty text.
            string Field(string id) => fields.TryGetValue(id, out var value) ? value : "";
            return new tblWorklist()
            {
                AppDateTime = Field("6200").ResolveDate(Config.DateFormat).Date + Field("6201").ResolveDate(Config.TimeFormat).TimeOfDay,
                Modality = Field("8402"),
                Patient = new tblPatient()
                {
                    PatID = Field("3000"),
                    Lastname = Field("3101"),
                    Firstname = Field("3102"),
                    Birthdate = Field("3103").ResolveDate(Config.DateFormat)
                }
            };
        }
    }
}
