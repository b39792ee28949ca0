namespace Fendavia.Model
{
    /// <summary>
    /// Study data carried by a worklist entry.
    /// </summary>
    public class tblStudy
    {
        public string AccessionNumber { get; set; }
        public string Anamnesis { get; set; }
    }
}
