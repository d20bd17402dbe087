/*
 * Adds a start event to the diagram as a SolMan EVENT entity with Concept StartEvent. The entity's
 * ids come from customSolmanid or the shape id, its parent is the lane for the element's role, and
 * its English name is stored as diagram text under the generated NAME id.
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
    ///  Symbio start event.
    /// </summary>
    public class StartEvent : DiagramElement
    {
        /// <summary>
        /// The start event constructor..
        /// </summary>
        /// <param name="symbioService">Symbio service.</param>
        public StartEvent(ISymbioRestBL symbioService) : base(symbioService)
        {
        }

        /// <summary>
        /// Creats and adds start event to diagram.
        /// </summary>
        /// <param name="jsonStructure">Json structure for our message.</param>
        /// <param name="diagram">Diagram class object to be populated.</param>
        /// <param name="element">Symbio element which is being exported.</param>
        /// <param name="processElement">Symbio element which is being exported.</param>
        /// <param name="systemData">Symbio system data.</param>
        public override void CreateAndAddEntityToDiagram(JsonStructure jsonStructure, Diagram diagram, Element<ElementContentProperties> element, Element processElement, ExternalSystemDataSolMan systemData)
        {
            Log.Verbose($"{nameof(CreateAndAddEntityToDiagram)}: Started adding entity to diagram." +
                $"ElementId = '{element.Id}', Type = '{element.Type}'.");
            try
            {
                var originalSolmanId = element.GetAttributeValue<string>("customSolmanid");
                // customSolmanid overrides only the ELEMENT id; an empty or whitespace value
                // counts as absent and falls back to the id derived from the shape id.
                var elementId = String.IsNullOrWhiteSpace(originalSolmanId) ? IdentityManager.GetSolManIds(Convert.ToString(element.Properties.ShapeId), "ELEMENT", 22) : originalSolmanId;
                var elementGuidId = IdentityManager.GetSolManIds(Convert.ToString(element.Properties.ShapeId), "GUID", 32);
                var elementDescription = IdentityManager.GetSolManIds(Convert.ToString(element.Properties.ShapeId), "NAME", 32);
                var name = element.GetAttributeValue<string>("name", 1033);
                // May call Symbio to read the role, adds the role and lane to the diagram, and
                // returns the role id; without an executive or responsible role, the element lands
                // in the process's Default lane.
                var parentId = AddLaneForDiagramElement(jsonStructure, diagram, element, processElement, systemData);

                var layout = new SolManLayout
                {
                    Concept = "StartEvent",
                    Category = 0,
                };

                // ParentId ties the event to its lane, so the lane has to be created before this
                // entity is built.
                var entity = new Entity
                {
                    Id = elementId,
                    GId = elementGuidId,
                    ParentId = parentId,
                    Type = "EVENT",
                    Name = elementDescription,
                    Layout = layout
                };
                // Both calls change the shared diagram; the text entry is what Entity.Name, a
                // generated id, resolves to.
                diagram.SetTexts(name, elementDescription);
                diagram.Entities.Add(entity);

                Log.Verbose($"{nameof(CreateAndAddEntityToDiagram)}: Finished adding entity to diagram. ElementId = '{element.Id}', Type = '{element.Type}'.");
            }
            catch (Exception ex)
            {
                // Failures are logged and rethrown; a lane added earlier in this call stays in the
                // diagram.
                Log.Error($"{nameof(CreateAndAddEntityToDiagram)}: Error adding entity to diagram. ElementId = '{element.Id}', Type = '{element.Type}'. Message: {ex.Message}.");
                throw;
            }
        }
    }
}
