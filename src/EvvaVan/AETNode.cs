namespace EvvaVan
{
    /// <summary>
    /// Represents a DICOM node (Application Entity Title) with an associated name
    /// </summary>
    internal class AETNode
    {
        /// <summary>
        /// Gets or sets the Application Entity Title (AET) of the DICOM node
        /// </summary>
        public string AET { get; set; }
        
        /// <summary>
        /// Gets or sets the friendly name of the DICOM node
        /// </summary>
        public string AliasAET { get; set; } // Name of the node
    }
}
