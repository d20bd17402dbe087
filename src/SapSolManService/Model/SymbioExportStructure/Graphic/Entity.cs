/*
 * Describes one diagram element in the snake_case JSON names that Newtonsoft.Json writes; Diagram
 * fills these for pools, lanes and named sequence flows and gives every entity it adds a layout.
 */
using Newtonsoft.Json;

namespace SolManConnector.SapSolManService.Model.SymbioExportStructure.Graphic
{
    /// <summary>
    /// One entity of a diagram. Name and Description hold keys of the diagram's texts.
    /// </summary>
    public class Entity
    {
        /// <summary>
        /// For a named sequence flow, Id and GId both equal the link id, matching its DiagramLink.
        /// </summary>
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("gid")]
        public string GId { get; set; }

        /// <summary>
        /// Diagram sets this only on lanes, to the role id.
        /// </summary>
        [JsonProperty("ref_id")]
        public string RefId { get; set; }

        /// <summary>
        /// A pool's parent is the diagram GId; sequence flow entities leave it unset.
        /// </summary>
        [JsonProperty("parent_id")]
        public string ParentId { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("data")]
        public string Data { get; set; }

        [JsonProperty("model_based")]
        public string ModelBased { get; set; }

        [JsonProperty("has_assignment")]
        public string HasAssignment { get; set; }

        [JsonProperty("assignment_coll_id")]
        public string AssignmentCollId { get; set; }

        [JsonProperty("layout")]
        public SolManLayout Layout { get; set; }
    }

    public class SolManLayout
    {
        [JsonProperty("concept")]
        public string Concept { get; set; }

        [JsonProperty("category")]
        public int Category { get; set; }

        [JsonProperty("decorator")]
        public string Decorator { get; set; }

        [JsonProperty("is_collection")]
        public string IsCollection { get; set; }
    }
}
