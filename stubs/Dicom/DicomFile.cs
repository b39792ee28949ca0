// Stand-in for fo-dicom, which no registry here serves: own code, with only the members that
// Fendavia calls. DICOM Part 10 files (PS3.10 7) and the little endian encodings (PS3.5 7).
using Dicom.IO.Writer;
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace Dicom
{
    public class DicomFile
    {
        internal const string ImplementationClassUID = "2.25.139603814201586371580081262637709945183";

        private readonly DicomDataset meta;

        private DicomFile(DicomDataset meta, DicomDataset dataset)
        {
            this.meta = meta;
            Dataset = dataset;
        }

        public DicomDataset Dataset { get; }

        internal DicomTransferSyntax TransferSyntax => DicomTransferSyntax.Parse(meta.GetString(DicomTag.TransferSyntaxUID));

        internal static DicomFile Create(DicomDataset dataset, string sopClassUID, string sopInstanceUID, DicomTransferSyntax syntax)
        {
            var meta = new DicomDataset()
                .Add(DicomTag.MediaStorageSOPClassUID, sopClassUID)
                .Add(DicomTag.MediaStorageSOPInstanceUID, sopInstanceUID)
                .Add(DicomTag.TransferSyntaxUID, syntax.UID)
                .Add(DicomTag.ImplementationClassUID, ImplementationClassUID);
            meta.Items[DicomTag.FileMetaInformationVersion.Key] = new DicomElement { VR = "OB", Data = new byte[] { 0, 1 } };
            return new DicomFile(meta, dataset);
        }

        /// <summary>
        /// A 128-byte preamble followed by "DICM".
        /// </summary>
        public static bool HasValidHeader(string path)
        {
            var header = new byte[132];
            using (var fs = File.OpenRead(path))
                return fs.Read(header, 0, 132) == 132 && Encoding.ASCII.GetString(header, 128, 4) == "DICM";
        }

        public static DicomFile Open(string path)
        {
            var bytes = File.ReadAllBytes(path);
            if (bytes.Length < 132 || Encoding.ASCII.GetString(bytes, 128, 4) != "DICM")
                throw new IOException($"{path} is not a DICOM Part 10 file");
            var reader = new DicomReader(bytes, 132, true);
            var meta = reader.Read(bytes.Length, true);
            // The group length is written anew on Save.
            meta.Items.Remove(0x00020000);
            var syntax = DicomTransferSyntax.Parse(meta.GetString(DicomTag.TransferSyntaxUID));
            return new DicomFile(meta, new DicomReader(bytes, reader.Position, syntax.IsExplicitVR).Read(bytes.Length));
        }

        public void Save(string path)
        {
            using (var w = new BinaryWriter(File.Create(path)))
            {
                w.Write(new byte[128]);
                w.Write(Encoding.ASCII.GetBytes("DICM"));
                w.Write(DicomWriter.Encode(meta, true, true));
                w.Write(DicomWriter.Encode(Dataset, TransferSyntax.IsExplicitVR));
            }
        }
    }

    internal sealed class DicomReader
    {
        private const uint Undefined = 0xFFFFFFFF;
        private readonly byte[] buffer;
        private readonly bool explicitVR;

        internal DicomReader(byte[] buffer, int position, bool explicitVR)
        {
            this.buffer = buffer;
            Position = position;
            this.explicitVR = explicitVR;
        }

        internal int Position { get; private set; }

        internal static DicomDataset Parse(byte[] data, bool explicitVR) => new DicomReader(data, 0, explicitVR).Read(data.Length);

        private uint Tag() => (uint)BitConverter.ToUInt16(buffer, Position) << 16 | BitConverter.ToUInt16(buffer, Position + 2);

        /// <summary>
        /// Reads elements up to end, an item delimiter, or with metaOnly the first element after
        /// group 0002.
        /// </summary>
        internal DicomDataset Read(int end, bool metaOnly = false)
        {
            var ds = new DicomDataset();
            while (Position < end)
            {
                uint tag = Tag();
                if (metaOnly && tag >> 16 != 0x0002)
                    break;
                Position += 4;
                if (tag == 0xFFFEE00D)
                {
                    Position += 4;
                    break;
                }
                var element = new DicomElement();
                uint length;
                if (explicitVR)
                {
                    element.VR = Encoding.ASCII.GetString(buffer, Position, 2);
                    bool longForm = DicomWriter.LongVRs.Contains(element.VR);
                    length = longForm ? BitConverter.ToUInt32(buffer, Position + 4) : BitConverter.ToUInt16(buffer, Position + 2);
                    Position += longForm ? 8 : 4;
                }
                else
                {
                    length = BitConverter.ToUInt32(buffer, Position);
                    Position += 4;
                    element.VR = length == Undefined || tag == DicomTag.ScheduledProcedureStepSequence.Key || tag == DicomTag.OtherPatientIDsSequence.Key ? "SQ" : "UN";
                }
                if (element.VR == "SQ")
                    element.Sequence = ReadSequence(length == Undefined ? end : Position + (int)length);
                else if (length == Undefined)
                    element.Data = ReadFragments(out element.Encapsulated);
                else
                {
                    element.Data = Slice(Position, (int)length);
                    Position += (int)length;
                }
                ds.Items[tag] = element;
            }
            return ds;
        }

        private DicomSequence ReadSequence(int end)
        {
            var sequence = new DicomSequence();
            while (Position < end)
            {
                uint tag = Tag();
                uint length = BitConverter.ToUInt32(buffer, Position + 4);
                Position += 8;
                if (tag == 0xFFFEE0DD)
                    break;
                sequence.Items.Add(Read(length == Undefined ? end : Position + (int)length));
            }
            return sequence;
        }

        private byte[] ReadFragments(out bool encapsulated)
        {
            int start = Position;
            while (true)
            {
                uint tag = Tag();
                Position += 8 + (int)BitConverter.ToUInt32(buffer, Position + 4);
                if (tag == 0xFFFEE0DD)
                    break;
            }
            encapsulated = true;
            return Slice(start, Position - start);
        }

        private byte[] Slice(int start, int length)
        {
            var bytes = new byte[length];
            Buffer.BlockCopy(buffer, start, bytes, 0, length);
            return bytes;
        }
    }
}

namespace Dicom.IO.Writer
{
    internal static class DicomWriter
    {
        /// <summary>
        /// The VRs whose explicit form has two reserved bytes and a 32-bit length.
        /// </summary>
        internal static readonly string[] LongVRs = { "OB", "OD", "OF", "OL", "OV", "OW", "SQ", "SV", "UC", "UN", "UR", "UT", "UV" };

        /// <summary>
        /// Sequences and their items are written with undefined length.
        /// </summary>
        internal static byte[] Encode(DicomDataset ds, bool explicitVR, bool withGroupLength = false)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            if (withGroupLength)
            {
                var body = Encode(ds, explicitVR);
                var length = new DicomDataset();
                length.Items[ds.Items.Keys.First() & 0xFFFF0000] = new DicomElement { VR = "UL", Data = BitConverter.GetBytes(body.Length) };
                w.Write(Encode(length, explicitVR));
                w.Write(body);
                return ms.ToArray();
            }
            foreach (var item in ds.Items)
            {
                var e = item.Value;
                w.Write((ushort)(item.Key >> 16));
                w.Write((ushort)item.Key);
                uint length = e.Sequence != null || e.Encapsulated ? 0xFFFFFFFF : (uint)e.Data.Length;
                if (!explicitVR)
                    w.Write(length);
                else
                {
                    w.Write(Encoding.ASCII.GetBytes(e.VR));
                    if (LongVRs.Contains(e.VR))
                    {
                        w.Write((ushort)0);
                        w.Write(length);
                    }
                    else
                        w.Write((ushort)length);
                }
                if (e.Sequence == null)
                {
                    w.Write(e.Data);
                    continue;
                }
                foreach (var child in e.Sequence.Items)
                {
                    w.Write(0xE000FFFEu);
                    w.Write(0xFFFFFFFFu);
                    w.Write(Encode(child, explicitVR));
                    w.Write(0xE00DFFFEu);
                    w.Write(0u);
                }
                w.Write(0xE0DDFFFEu);
                w.Write(0u);
            }
            return ms.ToArray();
        }
    }
}
