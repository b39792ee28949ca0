using System;

namespace Fendavia.Model
{
    /// <summary>
    /// Patient data carried by a worklist entry.
    /// </summary>
    public class tblPatient
    {
        public string PatID { get; set; }
        public string OtherPatID { get; set; }
        public string Firstname { get; set; }
        public string Lastname { get; set; }
        public DateTime Birthdate { get; set; }
    }
}
