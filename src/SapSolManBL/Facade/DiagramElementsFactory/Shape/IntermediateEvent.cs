/*
 * Adds an intermediate event to the diagram as a SolMan EVENT entity. It follows the same steps as
 * the start and end events: ids from customSolmanid or the shape id, a lane from the element's
 * role, and the English name as diagram text. Only the layout Concept differs.
 */
using Serilog;
using SolManConnector.SapSolManService.HelperServices;
using SolManConnector.SapSolManService.Model.SymbioExportStructure;
using SolManConnector.SapSolManService.Model.SymbioExportStructure.Graphic;
using SolManConnector.SymbioServiceBL;
using Symbio.Service.Core.Data;
using System;

namespace SolManConnector.SapSolManBL.Facade.DiagramElementsFactory.Shape
{
    /// <summary>
    /// Symbio intermediate event.
    /// </summary>
    public class IntermediateEvent : DiagramElement
    {
        /// <summary>
        /// The intermediate event constructor..
        /// </summary>
        /// <param name="symbioService">Symbio service.</param>
        public IntermediateEvent(ISymbioRestBL symbioService) : base(symbioService)
        {
        }

        /// <summary>
        /// Creats and adds intermediate event to diagram.
        /// </summary>
        /// <param name="jsonStructure">Json structure for our message.</param>
        /// <param name="diagram">Diagram class object to be populated.</param>
        /// <param name="element">Symbio element which is being exported.</param>
        /// <param name="processElement">Symbio element which is being exported.</param>
        /// <param name="systemData">Symbio system data.</param>
        public override void CreateAndAddEntityToDiagram(JsonStructure jsonStructure, Diagram diagram, Element<ElementContentProperties> element, Element processElement, ExternalSystemDataSolMan systemData)
        {
            Log.Verbose($"{nameof(CreateAndAddEntityToDiagram)}: Started adding entity to diagram. ElementId = '{element.Id}', Type = '{element.Type}'.");
            try
            {
                var originalSolmanId = element.GetAttributeValue<string>("customSolmanid");
                // A non-blank customSolmanid is kept; otherwise the ELEMENT id is derived from the
                // shape id. The GUID and NAME ids below always come from the shape id.
                var elementId = String.IsNullOrWhiteSpace(originalSolmanId) ? IdentityManager.GetSolManIds(Convert.ToString(element.Properties.ShapeId), "ELEMENT", 22) : originalSolmanId;
                var elementGuidId = IdentityManager.GetSolManIds(Convert.ToString(element.Properties.ShapeId), "GUID", 32);
                var entityDescription = IdentityManager.GetSolManIds(Convert.ToString(element.Properties.ShapeId), "NAME", 32);
                var name = element.GetAttributeValue<string>("name", 1033);
                // Uses the executive role, or the responsible role only when no executiveRole
                // entry exists, and otherwise falls back to a Default lane for the process; the
                // returned role id is the parent.
                var parentId = AddLaneForDiagramElement(jsonStructure, diagram, element, processElement, systemData);

                // Start, end and intermediate events share the entity type EVENT, so this Concept
                // value is what tells them apart.
                var layout = new SolManLayout()
                {
                    Concept = "IntermediateEvent",
                    Category = 0,
                };

                var entity = new Entity()
                {
                    Id = elementId,
                    GId = elementGuidId,
                    ParentId = parentId,
                    Type = "EVENT",
                    Name = entityDescription,
                    Layout = layout
                };

                // Stores the English name (language 1033) under the generated NAME id that
                // Entity.Name refers to; this runs before the entity is added.
                diagram.SetTexts(name, entityDescription);
                diagram.Entities.Add(entity);
                Log.Verbose($"{nameof(CreateAndAddEntityToDiagram)}: Finished adding entity to diagram. ElementId = '{element.Id}', Type = '{element.Type}'.");
            }
            catch (Exception ex)
            {
                // Logged at Error level with the element id and type, then rethrown with the
                // original stack trace; a lane added before the failure is not removed.
                Log.Error($"{nameof(CreateAndAddEntityToDiagram)}: Error adding entity to diagram. ElementId = '{element.Id}', Type = '{element.Type}'. Message: {ex.Message}.");
                throw;
            }
        }
    }
}
