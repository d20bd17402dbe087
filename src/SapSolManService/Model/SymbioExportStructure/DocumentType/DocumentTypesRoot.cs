using Newtonsoft.Json;
using System.Collections.Generic;

namespace SolManConnector.SapSolManService.Model.SymbioExportStructure.DocumentType
{
    /// <summary>
    /// The document types of a solution in the "d" and then "results" envelope.
    /// </summary>
    public class DocumentTypesRoot
    {
        [JsonProperty("d")]
        public DocumentTypesResult D { get; set; }
    }

    public class DocumentTypesResult
    {
        [JsonProperty("results")]
        public List<DocumentTypes> DocumentTypes { get; set; }
    }

    public class DocumentTypes
    {
        public string DoctypeId { get; set; }
        public string DoctypeName { get; set; }
    }
}
