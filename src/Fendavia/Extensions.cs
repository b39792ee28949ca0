/*
 * Small extension helpers: reading an image file's DICOM data set, converting worklist entries to
 * and from GDT through Common, tolerant date parsing, and a StringBuilder append that drops empty
 * lines.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using Dicom;
using Fendavia.Model;
using System.Threading;

namespace Fendavia
{
    internal static class Extensions
    {
        /// <summary>
        /// Returns the image dataset
        /// </summary>
        public static DicomDataset GetDataset(this tblImage image)
        {
            // Returns null for a missing file or one without a valid DICOM header; Images2View
            // drops these.
            if (System.IO.File.Exists(image.Location))
            {
                if (DicomFile.HasValidHeader(image.Location))
                    return DicomFile.Open(image.Location).Dataset;
            }
            return null;
        }
        /// <summary>
        /// Returns the GDT string for the give worklist
        /// </summary>
        public static string ToGDT(this tblWorklist wkl)
        {
            return Common.Worklist2GDT(wkl);
        }
        /// <summary>
        /// Returns worklist object if gdt is OK
        /// </summary>
        public static tblWorklist FromGDTFile(this string gdt)
        {
            return Common.Gdt2Worklist(gdt);
        }

        public static DateTime ResolveDate(this string s, string format)
        {
            // Tries an exact parse in the invariant culture first, then a free parse in the
            // current culture. If both fail, the result is default(DateTime), which is
            // DateTime.MinValue; no exception is thrown.
            if (DateTime.TryParseExact(s, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date))
                return date;
            DateTime.TryParse(s, out date);
            return date;
        }
        public static void AppendLineEx(this StringBuilder sb, string line)
        {
            if (string.IsNullOrEmpty(line))
                return;
            sb.AppendLine(line);
        }

        public static DateTime ToDate(this string dateTimeStr, string[] dateFmt)
        {
            if (dateFmt == null)
            {
                // With no formats given, every date and time pattern of the current thread's
                // culture is tried.
                dateFmt = Thread.CurrentThread.CurrentCulture.DateTimeFormat.GetAllDateTimePatterns();
            }
            // When no pattern matches, Convert.ChangeType parses the text in the current culture
            // and throws FormatException if it can't.
            if (DateTime.TryParseExact(dateTimeStr, dateFmt, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out DateTime dt))
            {
                return dt;
            }
            else
                return (DateTime)Convert.ChangeType(dateTimeStr, typeof(DateTime));
        }
    }
}
