using Newtonsoft.Json;
using SolManConnector.SapSolManService.Constants;
using SolManConnector.SapSolManService.HelperServices;
using System.Collections.Generic;
using System.Linq;

namespace SolManConnector.SapSolManService.Model.SymbioExportStructure.Graphic
{
    /// <summary>
    /// One diagram: its entities (pool, lanes, shapes, references), the links between them, the
    /// texts the entities name by key, and the collections joining sub processes to references.
    /// </summary>
    public class Diagram
    {
        public Diagram()
        {
            this.Attributes = new DiagramAttributes();
            this.Entities = new List<Entity>();
            this.Links = new List<DiagramLink>();
            this.Texts = new List<DiagramText>();
            this.Collections = new List<CollectionSolMan>();
        }

        [JsonProperty("attributes")]
        public DiagramAttributes Attributes { get; set; }

        [JsonProperty("entities")]
        public List<Entity> Entities { get; set; }

        [JsonProperty("links")]
        public List<DiagramLink> Links { get; set; }

        [JsonProperty("texts")]
        public List<DiagramText> Texts { get; set; }

        [JsonProperty("collections")]
        public List<CollectionSolMan> Collections { get; set; }

        /// <summary>
        /// Sets id, GId and name of the diagram. A PROCDIA node type gives a process diagram, any
        /// other a collaboration diagram; lanes are by role and horizontal.
        /// </summary>
        public void SetGraphAttributes(string id, string name, string gId, string diagramNodeType)
        {
            this.Attributes = new DiagramAttributes
            {
                Id = id,
                GId = gId,
                Name = name,
                Type = diagramNodeType == "PROCDIA" ? SolManAttributeDiagramType.PROC : SolManAttributeDiagramType.COLL,
                SubType = SolManAttributeDiagramSubType.ROLE,
                Orientation = SolManAttributeDiagramOrientation.HORZ
            };
        }

        /// <summary>
        /// Adds the pool, a child of the diagram, once.
        /// </summary>
        public void AddPoolToDiagram(string poolId, string poolGId, string diagramGId)
        {
            if (this.Entities.Any(x => x.Type == SolManDiagramElementTypes.POOL && x.Id == poolId))
                return;

            this.Entities.Add(new Entity
            {
                Id = poolId,
                GId = poolGId,
                ParentId = diagramGId,
                Type = SolManDiagramElementTypes.POOL,
                Layout = new SolManLayout { Concept = SolManDiagramLayoutConcept.POOL, Category = 0 }
            });
        }

        /// <summary>
        /// Adds the role to the branch's roles and a lane for it to this diagram, each once. The
        /// lane's id is the role id, so shapes name the role id as their parent.
        /// </summary>
        public void CreateRoleAndLane(string roleId, string roleGId, string parentId, string name, string nameKey, List<GraphicRole> roles)
        {
            if (roles != null && !roles.Any(x => x.Id == roleId))
                roles.Add(new GraphicRole { Id = roleId, Name = name });

            if (this.Entities.Any(x => x.Type == SolManDiagramElementTypes.LANE && x.Id == roleId))
                return;

            this.Entities.Add(new Entity
            {
                Id = roleId,
                GId = roleGId,
                RefId = roleId,
                ParentId = parentId,
                Type = SolManDiagramElementTypes.LANE,
                Name = nameKey,
                Layout = new SolManLayout { Concept = SolManDiagramLayoutConcept.LANE, Category = 0 }
            });
            this.SetTexts(name, nameKey);
        }

        /// <summary>
        /// Links the shape made from the predecessor id to the shape made from the element id (the
        /// GIds derive from these ids). A condition name turns the link into a named sequence flow
        /// entity whose GId is the link id.
        /// </summary>
        public void ConnectWithPredecessor(string elementId, string predecessorId, string conditionName)
        {
            var sourceId = IdentityManager.GetSolManIds(predecessorId, IdentityManagerConstants.GUID, 32);
            var targetId = IdentityManager.GetSolManIds(elementId, IdentityManagerConstants.GUID, 32);
            var linkId = IdentityManager.GetSolManIds(predecessorId + elementId, IdentityManagerConstants.GUID, 32);

            if (this.Links.Any(x => x.Id == linkId))
                return;

            this.Links.Add(new DiagramLink
            {
                Id = linkId,
                SourceId = sourceId,
                TargetId = targetId,
                Type = SolManLinkTypes.SEQUENCEFLOW
            });

            if (string.IsNullOrWhiteSpace(conditionName))
                return;

            var nameKey = IdentityManager.GetSolManIds(linkId, IdentityManagerConstants.NAME, 32);
            this.Entities.Add(new Entity
            {
                Id = linkId,
                GId = linkId,
                Type = SolManDiagramElementTypes.SEQUENCEFLOW,
                Name = nameKey,
                Layout = new SolManLayout { Concept = SolManDiagramLayoutConcept.SEQUENCEFLOW, Category = 0 }
            });
            this.SetTexts(conditionName, nameKey);
        }

        /// <summary>
        /// Joins a sub process entity GId to its reference entity, once.
        /// </summary>
        public void SetCollection(string id, string collectionId)
        {
            if (this.Collections.Any(x => x.Id == id && x.CollectionId == collectionId))
                return;

            this.Collections.Add(new CollectionSolMan { Id = id, CollectionId = collectionId });
        }

        /// <summary>
        /// Stores the text under its key; a key already present keeps its text.
        /// </summary>
        public void SetTexts(string text, string id)
        {
            if (this.Texts.Any(x => x.Id == id))
                return;

            this.Texts.Add(new DiagramText { Id = id, Text = text });
        }
    }

    public class DiagramAttributes
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("gid")]
        public string GId { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("subtype")]
        public string SubType { get; set; }

        [JsonProperty("orientation")]
        public string Orientation { get; set; }
    }

    public class DiagramLink
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("source_id")]
        public string SourceId { get; set; }

        [JsonProperty("target_id")]
        public string TargetId { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }
    }

    public class DiagramText
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("text")]
        public string Text { get; set; }
    }
}
