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
    /// Symbio end event.
    /// </summary>
    public class EndEvent : DiagramElement
    {
        /// <summary>
        /// The end event constructor..
        /// </summary>
        /// <param name="symbioService">Symbio service.</param>
        public EndEvent(ISymbioRestBL symbioService) : base(symbioService)
        {
        }

        /// <summary>
        /// Creats and adds end event to diagram.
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
                // An existing "customSolmanid" keeps the entity id stable; only a missing or
                // whitespace value triggers a generated id from the shape id.
                var originalSolmanId = element.GetAttributeValue<string>("customSolmanid");
                var elementId = String.IsNullOrWhiteSpace(originalSolmanId) ? IdentityManager.GetSolManIds(Convert.ToString(element.Properties.ShapeId), "ELEMENT", 22) : originalSolmanId;
                var elementGuidId = IdentityManager.GetSolManIds(Convert.ToString(element.Properties.ShapeId), "GUID", 32);
                var elementDescription = IdentityManager.GetSolManIds(Convert.ToString(element.Properties.ShapeId), "NAME", 32);
                var name = element.GetAttributeValue<string>("name", 1033);
                // The lane is created before the entity, and its role id becomes the entity's
                // parent.
                var parentId = AddLaneForDiagramElement(jsonStructure, diagram, element, processElement, systemData);

                var layout = new SolManLayout()
                {
                    Concept = "EndEvent",
                    Category = 0,
                };

                var entity = new Entity()
                {
                    Id = elementId,
                    GId = elementGuidId,
                    ParentId = parentId,
                    Type = "EVENT",
                    Name = elementDescription,
                    Layout = layout
                };

                // The text entry uses the generated NAME id as its key, which the entity's Name
                // refers to.
                diagram.SetTexts(name, elementDescription);
                diagram.Entities.Add(entity);
                Log.Verbose($"{nameof(CreateAndAddEntityToDiagram)}: Finished adding entity to diagram. ElementId = '{element.Id}', Type = '{element.Type}'.");
            }
            catch (Exception ex)
            {
                Log.Error($"{nameof(CreateAndAddEntityToDiagram)}: Error adding entity to diagram. ElementId = '{element.Id}', Type = '{element.Type}'. Message: {ex.Message}.");
                throw;
            }
        }
    }
}
