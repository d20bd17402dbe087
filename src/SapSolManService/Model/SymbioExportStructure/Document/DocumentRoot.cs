using Newtonsoft.Json;

namespace SolManConnector.SapSolManService.Model.SymbioExportStructure.Document
{
    /// <summary>
    /// A single document in the "d" envelope.
    /// </summary>
    public class DocumentRoot
    {
        [JsonProperty("d")]
        public DocumentNode Document { get; set; }
    }

    public class DocumentNode
    {
        public string DocumentId { get; set; }
        public string DocTitle { get; set; }

        /// <summary>
        /// True when the document's content is a URL.
        /// </summary>
        public bool IsDocumentUrl { get; set; }
    }
}
