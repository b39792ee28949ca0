using System;

namespace Fendavia.Model
{
    /// <summary>
    /// An appointment, from a worklist query or a GDT file.
    /// </summary>
    public class tblWorklist
    {
        public string RequestedProcedureID { get; set; }
        public string RequestedProcedureDescr { get; set; }
        public string ScheduledProcedureStepID { get; set; }
        public string ScheduledProcedureStepDescr { get; set; }
        public DateTime AppDateTime { get; set; }
        public string Modality { get; set; }
        public string BodyPart { get; set; }
        public tblStudy Study { get; set; }
        public tblPatient Patient { get; set; }
    }
}
