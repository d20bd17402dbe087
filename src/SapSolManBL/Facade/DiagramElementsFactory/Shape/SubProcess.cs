/*
 * Draws one sub-process shape into a Solution Manager diagram as three linked entities: the
 * sub-process task, an artifact for the Symbio element and a reference entity pointing at that
 * artifact. Ids come from IdentityManager, keyed by the shape id for the sub-process and
 * reference, and by the process and element ids for the artifact. CreateAndAddEntityToDiagram
 * builds the three in that order, because the reference needs the artifact's id. It then ties the
 * sub-process guid to the reference through diagram.SetCollection.
 */
using SolManConnector.SapSolManService.HelperServices;
using SolManConnector.SapSolManService.Model.SymbioExportStructure;
using SolManConnector.SapSolManService.Model.SymbioExportStructure.Graphic;
using SolManConnector.SymbioServiceBL;
using Symbio.Service.Core.Data;
using System.Linq;
using Element = Symbio.Service.Core.Data.Element;
using ElementContentProperties = Symbio.Service.Core.Data.ElementContentProperties;

namespace SolManConnector.SapSolManBL.Facade.DiagramElementsFactory.Shape
{
    public class SubProcess : DiagramElement
    {
        public SubProcess(ISymbioRestBL symbioService) : base(symbioService) { }

        public override void CreateAndAddEntityToDiagram(JsonStructure jsonStructure, Diagram diagram, Element<ElementContentProperties> element, Element processElement, ExternalSystemDataSolMan systemData)
        {
            var subProcessEntityId = SetSubProcessElement(jsonStructure, diagram, element, processElement, systemData);
            // SetSubProcessElement returns the guid, not the entity Id; the guid is also the
            // entity's AssignmentCollId and keys the collection.
            var artifactEntityId = SetArtifactElement(diagram, element, processElement);
            var referenceEntityId = SetReferenceElement(diagram, element, artifactEntityId);
            diagram.SetCollection(subProcessEntityId, referenceEntityId);
        }

        /// <summary>
        /// Builds the reference entity's ABAP-XML payload with the reference id and artifact uid
        /// filled in and the diagram uid and default flag left empty.
        /// </summary>
        private string GetDataInformation(string artifactId, string referenceId)
        {
            return $"<?xml version='1.0'encoding='utf-16'?><asx:abap xmlns:asx='http://www.sap.com/abapxml' version='1.0'><asx:values><CONTEXT><REFERENCE_ID>{referenceId}</REFERENCE_ID><ARTIFACT_UID>{artifactId}</ARTIFACT_UID><DIAGRAM_UID/><IS_DEFAULT/></CONTEXT></asx:values></asx:abap>";
        }

        private string SetArtifactElement(Diagram diagram, Element element, Element processElement)
        {
            // The artifact key joins the process Id and the element Id as text, so the same
            // element in another process gets a different artifact.
            var artifactId = IdentityManager.GetSolManIds($"{processElement.Id}{element.Id}", IdentificationType.ARTIFACTREFID, 22);
            // An artifact already in this diagram is reused and not added again, while each shape
            // still gets its own reference entity.
            if (diagram.Entities.Any(x => x.Id.Equals(artifactId))) return artifactId;
            var elementId = IdentityManager.GetSolManIds(System.Convert.ToString(element.Id), IdentificationType.ELEMENT, 22);
            var artifactGuid = IdentityManager.GetSolManIds(System.Convert.ToString(element.Id), IdentificationType.ARTIFACTGUID, 32);
            var artifactName = IdentityManager.GetSolManIds(System.Convert.ToString(element.Id), IdentificationType.NAME, 32);
            var name = element.GetAttributeValue<string>("name", 1033);
            SolManLayout layout = new SolManLayout
            {
                Concept = "Process",
                Category = 0
            };
            Entity entity = new Entity
            {
                Id = artifactId,
                GId = artifactGuid,
                RefId = elementId,
                Type = "ARTIFACT",
                Name = artifactName,
                Layout = layout,
                ModelBased = "X"
            };
            // Registers the English display name against the generated name id that the entity
            // carries as its Name.
            diagram.SetTexts(name,artifactName);
            diagram.Entities.Add(entity);
            return artifactId;
        }

        private string SetReferenceElement(Diagram diagram, Element<ElementContentProperties> element, string artifactId)
        {
            // Keyed by ShapeId, so two shapes of the same element get separate references pointing
            // at one shared artifact.
            var referenceId = IdentityManager.GetSolManIds(System.Convert.ToString(element.Properties.ShapeId), IdentificationType.REFERENCEID, 32);
            string data = GetDataInformation(artifactId, referenceId);
            SolManLayout layout = new SolManLayout
            {
                Concept = "Reference",
                Category = 0,
                Decorator = "\uFEFF<?xml version='1.0'encoding='utf-16'?><asx:abap xmlns:asx='http://www.sap.com/abapxml' version='1.0'><asx:values><CONTEXT><DECORATOR><DECORATOR1/><DECORATOR2/><DECORATOR3/></DECORATOR><IS_ADHOC/><IS_COLLAPSED/><IS_NON_INTERRUPTING/><IS_COMPLEX/></CONTEXT></asx:values></asx:abap>"
            };
            // The reference uses one id for both Id and GId and carries no name or model-based
            // flag.
            Entity entity = new Entity
            {
                Id = referenceId,
                GId = referenceId,
                Type = "REFERENCE",
                Layout = layout,
                Data = data,
                Name = string.Empty,
                ModelBased = string.Empty
            };
            diagram.Entities.Add(entity);
            return referenceId;
        }

        private string SetSubProcessElement(JsonStructure jsonStructure, Diagram diagram, Element<ElementContentProperties> element, Element processElement, ExternalSystemDataSolMan systemData)
        {
            var customId = element.GetAttributeValue<string>("customSolmanid");
            // A non-blank "customSolmanid" attribute on the shape overrides the generated
            // sub-process id.
            var id = string.IsNullOrWhiteSpace(customId) ? IdentityManager.GetSolManIds(System.Convert.ToString(element.Properties.ShapeId), IdentificationType.SUBPROCESSID, 32) : customId;
            var subprocessGuid = IdentityManager.GetSolManIds(System.Convert.ToString(element.Properties.ShapeId), IdentificationType.GUID, 32);
            var subprocessNameId = IdentityManager.GetSolManIds(System.Convert.ToString(element.Properties.ShapeId), IdentificationType.NAME, 32);
            var name = element.GetAttributeValue<string>("name", 1033);
            // Runs before the entity is built because its result becomes the sub-process's
            // ParentId.
            var parentId = AddLaneForDiagramElement(jsonStructure, diagram, element, processElement, systemData);
            SolManLayout layout = new SolManLayout
            {
                Concept = "Task",
                Category = 0,
                IsCollection = "X"
            };
            // HasAssignment "X" with AssignmentCollId set to the guid marks this task as owning
            // the collection that CreateAndAddEntityToDiagram fills with the reference.
            Entity entity = new Entity
            {
                Id = id,
                GId = subprocessGuid,
                ParentId = parentId,
                Type = "SUBPROCESS",
                Name = subprocessNameId,
                Layout = layout,
                HasAssignment = "X",
                AssignmentCollId = subprocessGuid,
                ModelBased = "X"
            };
            diagram.SetTexts(name, subprocessNameId);
            diagram.Entities.Add(entity);
            return subprocessGuid;
        }
    }
}
