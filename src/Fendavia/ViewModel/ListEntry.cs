/*
 * One row of a patient list view, filled for images by Images2View and for appointments by
 * Worklist2View. Worklist rows leave Sex and StudyInstanceUID null.
 */
using Fendavia.Model;
using System;

namespace Fendavia.ViewModel
{
    [Serializable]
    public class ListEntry
    {
        public virtual string PatID { get; set; }
        public virtual string Lastname { get; set; }
        public virtual string Firstname { get; set; }
        public virtual string OtherPatID { get; set; }
        public virtual DateTime Birthdate { get; set; }
        public virtual DateTime ExamdateTime { get; set; }
        public virtual string Sex { get; set; }
        public virtual string StudyInstanceUID { get; set; }
    }
}
