namespace Fendavia.Model
{
    /// <summary>
    /// A stored DICOM file; Status becomes 1 once the file has been sent.
    /// </summary>
    public class tblImage
    {
        public string Location { get; set; }
        public string SOPInstanceUID { get; set; }
        public int Status { get; set; }
    }
}
