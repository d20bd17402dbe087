using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;

namespace SolManConnector.SapSolManService.Model.SymbioExportStructure
{
    /// <summary>
    /// One entry of the NODES section. Two nodes are equal when their ids are, so a node set holds
    /// each id once.
    /// </summary>
    public class SectionNode
    {
        [JsonConstructor]
        public SectionNode()
        {
            this.SectionNodeAttributes = new List<SectionNodeAttribute>();
        }

        public SectionNode(string id, string objectType) : this()
        {
            this.SectionNodeId = id;
            this.SectionNodeObjectType = objectType;
        }

        /// <summary>
        /// A deleted flag "X" makes SolMan remove the node with its subtree.
        /// </summary>
        public SectionNode(string id, string objectType, string deleted) : this(id, objectType)
        {
            this.SectionNodeDeleted = deleted;
        }

        /// <summary>
        /// The reference is the id of the node a reference node (REF_...) points to.
        /// </summary>
        public SectionNode(string id, string objectType, string deleted, string reference) : this(id, objectType, deleted)
        {
            this.SectionNodeReference = reference;
        }

        [JsonProperty("occ_id")]
        public string SectionNodeId { get; set; }

        [JsonProperty("obj_type")]
        public string SectionNodeObjectType { get; set; }

        [JsonProperty("deleted")]
        public string SectionNodeDeleted { get; set; }

        [JsonProperty("reference")]
        public string SectionNodeReference { get; set; }

        [JsonProperty("attributes")]
        public List<SectionNodeAttribute> SectionNodeAttributes { get; set; }

        /// <summary>
        /// First value of the first attribute of the given type, or null.
        /// </summary>
        public string GetAttributeValue(string attributeType)
        {
            return this.SectionNodeAttributes?.FirstOrDefault(x => x.AttributeType == attributeType)?.Values?.FirstOrDefault();
        }

        public override bool Equals(object obj)
        {
            return obj is SectionNode other && this.SectionNodeId == other.SectionNodeId;
        }

        public override int GetHashCode()
        {
            return this.SectionNodeId?.GetHashCode() ?? 0;
        }
    }

    /// <summary>
    /// An attribute of a node, e.g. DESCRIPTION in language "E".
    /// </summary>
    public class SectionNodeAttribute
    {
        [JsonConstructor]
        public SectionNodeAttribute()
        {
            this.Values = new List<string>();
        }

        public SectionNodeAttribute(string attributeType, string language, string value) : this()
        {
            this.AttributeType = attributeType;
            this.Language = language;
            this.Values.Add(value);
        }

        [JsonProperty("attr_type")]
        public string AttributeType { get; set; }

        [JsonProperty("lang")]
        public string Language { get; set; }

        [JsonProperty("values")]
        public List<string> Values { get; set; }
    }
}
