// Stand-in for fo-dicom, which no registry here serves: own code, with only the members that
// Fendavia calls. Data sets, tags, UIDs and transfer syntaxes (DICOM PS3.5).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Dicom
{
    public sealed class DicomTag
    {
        public static readonly DicomTag
            FileMetaInformationVersion = new DicomTag(0x0002, 0x0001, "OB"),
            MediaStorageSOPClassUID = new DicomTag(0x0002, 0x0002, "UI"),
            MediaStorageSOPInstanceUID = new DicomTag(0x0002, 0x0003, "UI"),
            TransferSyntaxUID = new DicomTag(0x0002, 0x0010, "UI"),
            ImplementationClassUID = new DicomTag(0x0002, 0x0012, "UI"),
            SOPClassUID = new DicomTag(0x0008, 0x0016, "UI"),
            SOPInstanceUID = new DicomTag(0x0008, 0x0018, "UI"),
            StudyDate = new DicomTag(0x0008, 0x0020),
            StudyTime = new DicomTag(0x0008, 0x0030),
            AccessionNumber = new DicomTag(0x0008, 0x0050),
            Modality = new DicomTag(0x0008, 0x0060),
            StudyDescription = new DicomTag(0x0008, 0x1030),
            PatientName = new DicomTag(0x0010, 0x0010),
            PatientID = new DicomTag(0x0010, 0x0020),
            PatientBirthDate = new DicomTag(0x0010, 0x0030),
            PatientSex = new DicomTag(0x0010, 0x0040),
            OtherPatientIDs = new DicomTag(0x0010, 0x1000),
            OtherPatientIDsSequence = new DicomTag(0x0010, 0x1002, "SQ"),
            BodyPartExamined = new DicomTag(0x0018, 0x0015),
            StudyInstanceUID = new DicomTag(0x0020, 0x000D, "UI"),
            RequestedProcedureDescription = new DicomTag(0x0032, 0x1060),
            ScheduledStationAETitle = new DicomTag(0x0040, 0x0001),
            ScheduledProcedureStepStartDate = new DicomTag(0x0040, 0x0002),
            ScheduledProcedureStepStartTime = new DicomTag(0x0040, 0x0003),
            ScheduledProcedureStepDescription = new DicomTag(0x0040, 0x0007),
            ScheduledProcedureStepID = new DicomTag(0x0040, 0x0009),
            ScheduledStationName = new DicomTag(0x0040, 0x0010),
            ScheduledProcedureStepSequence = new DicomTag(0x0040, 0x0100, "SQ"),
            RequestedProcedureID = new DicomTag(0x0040, 0x1001);

        // Command elements (PS3.7 E.1), always implicit VR little endian.
        internal static readonly DicomTag
            AffectedSOPClassUID = new DicomTag(0x0000, 0x0002, "UI"),
            CommandField = new DicomTag(0x0000, 0x0100),
            MessageID = new DicomTag(0x0000, 0x0110),
            MessageIDBeingRespondedTo = new DicomTag(0x0000, 0x0120),
            Priority = new DicomTag(0x0000, 0x0700),
            CommandDataSetType = new DicomTag(0x0000, 0x0800),
            Status = new DicomTag(0x0000, 0x0900),
            AffectedSOPInstanceUID = new DicomTag(0x0000, 0x1000, "UI");

        internal DicomTag(ushort group, ushort element, string vr = null)
        {
            Key = (uint)group << 16 | element;
            VR = vr;
        }

        internal uint Key { get; }

        /// <summary>
        /// Set only where it matters: SQ, for sequences of defined length in implicit VR, and UI,
        /// which is padded with a NUL.
        /// </summary>
        internal string VR { get; }

        public override string ToString() => $"({Key >> 16:X4},{Key & 0xFFFF:X4})";
    }

    public enum DicomStorageCategory
    {
        None,
        Storage
    }

    public sealed class DicomUID
    {
        public static readonly DicomUID Verification = new DicomUID("1.2.840.10008.1.1");
        internal static readonly DicomUID ModalityWorklistInformationModelFIND = new DicomUID("1.2.840.10008.5.1.4.31");

        internal DicomUID(string uid)
        {
            UID = uid;
        }

        public string UID { get; }

        /// <summary>
        /// The storage SOP classes are those under 1.2.840.10008.5.1.4.1.1 (PS3.4 B.5).
        /// </summary>
        public DicomStorageCategory StorageCategory => UID.StartsWith("1.2.840.10008.5.1.4.1.1.") ? DicomStorageCategory.Storage : DicomStorageCategory.None;

        internal static DicomUID Parse(string uid) => uid == Verification.UID ? Verification : new DicomUID(uid);
    }

    public sealed class DicomTransferSyntax
    {
        public static readonly DicomTransferSyntax
            ImplicitVRLittleEndian = new DicomTransferSyntax("1.2.840.10008.1.2", false),
            ExplicitVRLittleEndian = new DicomTransferSyntax("1.2.840.10008.1.2.1"),
            ExplicitVRBigEndian = new DicomTransferSyntax("1.2.840.10008.1.2.2"),
            JPEGProcess1 = new DicomTransferSyntax("1.2.840.10008.1.2.4.50"),
            JPEGProcess2_4 = new DicomTransferSyntax("1.2.840.10008.1.2.4.51"),
            JPEGProcess14 = new DicomTransferSyntax("1.2.840.10008.1.2.4.57"),
            JPEGProcess14SV1 = new DicomTransferSyntax("1.2.840.10008.1.2.4.70"),
            JPEGLSLossless = new DicomTransferSyntax("1.2.840.10008.1.2.4.80"),
            JPEGLSNearLossless = new DicomTransferSyntax("1.2.840.10008.1.2.4.81"),
            JPEG2000Lossless = new DicomTransferSyntax("1.2.840.10008.1.2.4.90"),
            JPEG2000Lossy = new DicomTransferSyntax("1.2.840.10008.1.2.4.91"),
            RLELossless = new DicomTransferSyntax("1.2.840.10008.1.2.5");

        private DicomTransferSyntax(string uid, bool explicitVR = true)
        {
            UID = uid;
            IsExplicitVR = explicitVR;
        }

        internal string UID { get; }
        internal bool IsExplicitVR { get; }

        /// <summary>
        /// Every syntax but implicit VR is read as explicit VR little endian; the big endian one is
        /// not decoded.
        /// </summary>
        internal static DicomTransferSyntax Parse(string uid) => uid == ImplicitVRLittleEndian.UID ? ImplicitVRLittleEndian : uid == ExplicitVRLittleEndian.UID ? ExplicitVRLittleEndian : new DicomTransferSyntax(uid);
    }

    /// <summary>
    /// DIMSE status codes (PS3.7 C).
    /// </summary>
    public sealed class DicomStatus
    {
        public static readonly DicomStatus Success = new DicomStatus(0x0000);
        public static readonly DicomStatus ProcessingFailure = new DicomStatus(0x0110);

        private DicomStatus(ushort code)
        {
            Code = code;
        }

        internal ushort Code { get; }
        internal bool IsPending => Code == 0xFF00 || Code == 0xFF01;

        internal static DicomStatus Lookup(ushort code) => code == Success.Code ? Success : code == ProcessingFailure.Code ? ProcessingFailure : new DicomStatus(code);

        public override string ToString() => $"0x{Code:X4}";
    }

    internal sealed class DicomElement
    {
        internal string VR;
        internal byte[] Data;
        internal DicomSequence Sequence;

        /// <summary>
        /// Encapsulated pixel data: Data holds the fragment items and the sequence delimiter.
        /// </summary>
        internal bool Encapsulated;
    }

    public class DicomDataset
    {
        internal static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
        internal readonly SortedDictionary<uint, DicomElement> Items = new SortedDictionary<uint, DicomElement>();

        internal DicomDataset Add(DicomTag tag, string value)
        {
            var data = Latin1.GetBytes(value ?? "");
            if (data.Length % 2 == 1)
                data = data.Concat(new[] { tag.VR == "UI" ? (byte)0 : (byte)' ' }).ToArray();
            Items[tag.Key] = new DicomElement { VR = tag.VR ?? "UN", Data = data };
            return this;
        }

        internal DicomDataset Add(DicomTag tag, ushort value)
        {
            Items[tag.Key] = new DicomElement { VR = "US", Data = BitConverter.GetBytes(value) };
            return this;
        }

        internal DicomDataset Add(DicomTag tag, DicomSequence sequence)
        {
            Items[tag.Key] = new DicomElement { VR = "SQ", Sequence = sequence };
            return this;
        }

        internal ushort GetUShort(DicomTag tag) => BitConverter.ToUInt16(Items[tag.Key].Data, 0);

        private string Find(DicomTag tag) => Items.TryGetValue(tag.Key, out var e) && e.Data != null ? Latin1.GetString(e.Data).Trim(' ', '\0') : null;

        /// <summary>
        /// A missing tag throws KeyNotFoundException in this stub, where fo-dicom throws
        /// DicomDataException with the same message text.
        /// </summary>
        public string GetString(DicomTag tag) => Find(tag) ?? throw new KeyNotFoundException($"Tag {tag} not found in dataset");

        /// <summary>
        /// The first value of a string or date element; throws when the element is missing or
        /// empty.
        /// </summary>
        public T GetSingleValue<T>(DicomTag tag)
        {
            var value = GetString(tag).Split('\\')[0];
            if (value.Length == 0)
                throw new FormatException($"Tag {tag} has no value");
            if (typeof(T) == typeof(DateTime))
                return (T)(object)ParseDateTime(value, "");
            return (T)(object)value;
        }

        public T GetSingleValueOrDefault<T>(DicomTag tag, T defaultValue)
        {
            try
            {
                return string.IsNullOrEmpty(Find(tag)) ? defaultValue : GetSingleValue<T>(tag);
            }
            catch (FormatException)
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// A DA element joined with a TM element; a missing or unreadable date gives
        /// DateTime.MinValue and a missing time midnight.
        /// </summary>
        public DateTime GetDateTime(DicomTag date, DicomTag time)
        {
            var d = Find(date);
            if (string.IsNullOrEmpty(d))
                return DateTime.MinValue;
            try
            {
                return ParseDateTime(d, Find(time) ?? "");
            }
            catch (FormatException)
            {
                return DateTime.MinValue;
            }
        }

        private static DateTime ParseDateTime(string date, string time)
        {
            var t = time.Split('.')[0];
            var dt = DateTime.ParseExact(date.Substring(0, Math.Min(8, date.Length)), "yyyyMMdd", CultureInfo.InvariantCulture);
            return t.Length < 2 ? dt : dt + DateTime.ParseExact(t.PadRight(6, '0'), "HHmmss", CultureInfo.InvariantCulture).TimeOfDay;
        }

        /// <summary>
        /// Null where the data set has no such sequence.
        /// </summary>
        public DicomSequence GetSequence(DicomTag tag) => Items.TryGetValue(tag.Key, out var e) ? e.Sequence : null;

        /// <summary>
        /// GetSequence gives null for a missing sequence only in this stub; fo-dicom throws
        /// DicomDataException there. This method returns false for a missing sequence in both.
        /// </summary>
        public bool TryGetSequence(DicomTag tag, out DicomSequence sequence)
        {
            sequence = GetSequence(tag);
            return sequence != null;
        }
    }

    public class DicomSequence : IEnumerable<DicomDataset>
    {
        internal DicomSequence(params DicomDataset[] items)
        {
            Items = items.ToList();
        }

        public IList<DicomDataset> Items { get; }

        public IEnumerator<DicomDataset> GetEnumerator() => Items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// A PN value, family name first: "Last^First^Middle^Prefix^Suffix".
    /// </summary>
    public class DicomPersonName
    {
        public DicomPersonName(DicomTag tag, string value)
        {
            var parts = (value ?? "").Split('^');
            Last = parts[0];
            First = parts.Length > 1 ? parts[1] : "";
        }

        public string First { get; }
        public string Last { get; }
    }

    public class DicomDateRange
    {
        public DicomDateRange(DateTime minimum, DateTime maximum)
        {
            Minimum = minimum;
            Maximum = maximum;
        }

        internal DateTime Minimum { get; }
        internal DateTime Maximum { get; }

        /// <summary>
        /// The range matching form of a DA key (PS3.4 C.2.2.2.5).
        /// </summary>
        public override string ToString() => Minimum.ToString("yyyyMMdd") + "-" + Maximum.ToString("yyyyMMdd");
    }
}
