using Dicom;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Fendavia.Model
{
    class ImageFactory
    {
        /// <summary>
        /// One record per file with a valid DICOM header, the files read in parallel. A missing
        /// folder gives none; a file that cannot be read is logged and left out.
        /// </summary>
        public static IEnumerable<tblImage> CreateImagesParallel(string folder, SearchOption searchOption = SearchOption.TopDirectoryOnly)
        {
            if (!Directory.Exists(folder))
                return new List<tblImage>();
            return Directory.GetFiles(folder, "*.*", searchOption).AsParallel().AsOrdered().Select(CreateImage).Where(x => x != null).ToList();
        }

        private static tblImage CreateImage(string file)
        {
            try
            {
                if (DicomFile.HasValidHeader(file))
                    return new tblImage() { Location = file, SOPInstanceUID = DicomFile.Open(file).Dataset.GetSingleValue<string>(DicomTag.SOPInstanceUID), Status = 0 };
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message);
            }
            return null;
        }
    }
}
