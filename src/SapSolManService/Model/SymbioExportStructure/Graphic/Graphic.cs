using Newtonsoft.Json;
using System.Collections.Generic;

namespace SolManConnector.SapSolManService.Model.SymbioExportStructure.Graphic
{
    /// <summary>
    /// Content of the Graphic section: the diagrams of the branch and the roles their lanes use.
    /// </summary>
    public class Graphic
    {
        public Graphic()
        {
            this.GraphicNode = new GraphicNode();
        }

        [JsonProperty("graphic")]
        public GraphicNode GraphicNode { get; set; }
    }

    public class GraphicNode
    {
        public GraphicNode()
        {
            this.Diagrams = new List<Diagram>();
            this.Roles = new List<GraphicRole>();
        }

        [JsonProperty("diagrams")]
        public List<Diagram> Diagrams { get; set; }

        [JsonProperty("roles")]
        public List<GraphicRole> Roles { get; set; }

        /// <summary>
        /// The diagrams keyed by their id, which is the id of the diagram's node; the first diagram
        /// of an id wins.
        /// </summary>
        [JsonIgnore]
        public Dictionary<string, Diagram> DiagramsDictionary
        {
            get
            {
                var diagrams = new Dictionary<string, Diagram>();
                foreach (var diagram in this.Diagrams ?? new List<Diagram>())
                {
                    var id = diagram?.Attributes?.Id;
                    if (id != null && !diagrams.ContainsKey(id))
                        diagrams.Add(id, diagram);
                }

                return diagrams;
            }
        }
    }

    public class GraphicRole
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }
    }
}
