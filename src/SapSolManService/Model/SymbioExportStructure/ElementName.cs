/*
 * Holds one name entry, an id, a language code and a name, which Newtonsoft.Json reads and writes
 * under the keys occ_id, lang and name; the empty constructor serves deserialization.
 */
using Newtonsoft.Json;

namespace SolManConnector.SapSolManService.Model.SymbioExportStructure
{
    public class ElementName 
    {
        [JsonConstructor]
        public ElementName()
        {

        }
        public ElementName(string id, string name, string language)
        {
            this.ID = id;
            this.Language = language;
            this.Name = name;
        }

        [JsonProperty("occ_id")]
        public string ID { get; set; }

        [JsonProperty("lang")]
        public string Language { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }
    }
}
