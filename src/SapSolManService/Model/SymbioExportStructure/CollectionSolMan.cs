using Newtonsoft.Json;

namespace SolManConnector.SapSolManService.Model.SymbioExportStructure
{
    /// <summary>
    /// Joins a sub process entity (by its GId) to the reference entity that holds its diagram
    /// link.
    /// </summary>
    public class CollectionSolMan
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("coll_id")]
        public string CollectionId { get; set; }
    }
}
