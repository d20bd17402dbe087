using Newtonsoft.Json;
using System.Collections.Generic;

namespace SolManConnector.SapSolManService.Model.SymbioExportStructure
{
    /// <summary>
    /// The sectioned document SolMan exchanges for a branch's content. Each section carries its
    /// payload as a JSON string.
    /// </summary>
    public class RootObject
    {
        [JsonConstructor]
        public RootObject()
        {
            this.Sections = new List<Section>();
        }

        public RootObject(string version) : this()
        {
            this.Version = version;
        }

        [JsonProperty("version")]
        public string Version { get; set; }

        [JsonProperty("sections")]
        public List<Section> Sections { get; set; }
    }

    /// <summary>
    /// One section of the document, e.g. "NODES" with the nodes as a JSON string.
    /// </summary>
    public class Section
    {
        [JsonConstructor]
        public Section()
        {
        }

        public Section(string sectionId, string version)
        {
            this.SectionId = sectionId;
            this.Version = version;
        }

        [JsonProperty("id")]
        public string SectionId { get; set; }

        [JsonProperty("version")]
        public string Version { get; set; }

        [JsonProperty("content")]
        public string SectionContent { get; set; }
    }
}
