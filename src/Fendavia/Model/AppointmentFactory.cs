/*
 * Lazily turns each file in a folder into a worklist entry by parsing it as GDT, one element per
 * file.
 */
using System.Collections.Generic;
using System.IO;

namespace Fendavia.Model
{
    class AppointmentFactory
    {
        public static IEnumerable<tblWorklist> CreateAppointments(string folder, SearchOption searchOption = SearchOption.TopDirectoryOnly)
        {
            if (!Directory.Exists(folder))
            {
                // A missing folder yields a single null rather than an empty sequence;
                // Worklist2View skips it.
                yield return null;
                yield break;
            }

            DirectoryInfo di = new DirectoryInfo(folder);
            foreach (var file in di.GetFiles("*.*", searchOption))
            {
                // Every file is tried, whatever its extension. A file without field 3000 also
                // yields null.
                yield return file.FullName.FromGDTFile();
            }
        }
    }
}
