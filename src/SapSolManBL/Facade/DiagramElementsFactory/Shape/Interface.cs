/*
 * Adds a collapsed sub-process entity to the SolMan diagram for the elements the factory maps
 * here: process interface placeholders, scenarios, and sub-processes that are not synchronized as
 * full sub-processes. Ids come from customSolmanid or the shape id, the lane comes from
 * AddLaneForDiagramElement, and the English name is stored as diagram text under the generated
 * NAME id.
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
    /// Symbio interface.
    /// </summary>
    public class Interface : DiagramElement
    {
        /// <summary>
        /// The constructor method for Interface class.
        /// </summary>
        /// <param name="symbioService">Symbio service.</param>
        public Interface(ISymbioRestBL symbioService) : base(symbioService)
        {
        }

        /// <summary>
        /// Creats and adds interface to diagram.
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
                // A non-blank customSolmanid keeps an existing SolMan id; otherwise the ELEMENT id
                // is derived from the shape id.
                var elementId = String.IsNullOrWhiteSpace(originalSolmanId) ? IdentityManager.GetSolManIds(Convert.ToString(element.Properties.ShapeId), "ELEMENT", 22) : originalSolmanId;
                var elementGuidId = IdentityManager.GetSolManIds(Convert.ToString(element.Properties.ShapeId), "GUID", 32);
                var entityDescription = IdentityManager.GetSolManIds(Convert.ToString(element.Properties.ShapeId), "NAME", 32);
                var name = element.GetAttributeValue<string>("name", 1033);
                // Creates the role and lane as a side effect and returns the role id that becomes
                // the entity's ParentId.
                var parentId = AddLaneForDiagramElement(jsonStructure, diagram, element, processElement, systemData);

                // Concept Task with IsCollection X, together with entity type SUBPROCESS, sets
                // this shape apart from the plain ACTIVITY that GlobalTask produces.
                var layout = new SolManLayout()
                {
                    Concept = "Task",
                    Category = 0,
                    IsCollection = "X"
                };

                var entity = new Entity()
                {
                    Id = elementId,
                    GId = elementGuidId,
                    ParentId = parentId,
                    Type = "SUBPROCESS",
                    Name = entityDescription,
                    Layout = layout
                };

                // The text is keyed by the generated NAME id, the same value put in Entity.Name,
                // so the entity's Name resolves to the English name.
                diagram.SetTexts(name, entityDescription);
                diagram.Entities.Add(entity);
                Log.Verbose($"{nameof(CreateAndAddEntityToDiagram)}: Finished adding entity to diagram. ElementId = '{element.Id}', Type = '{element.Type}'.");
            }
            catch (Exception ex)
            {
                // A lane added earlier stays in the diagram when a later step fails; the error is
                // logged and rethrown unchanged.
                Log.Error($"{nameof(CreateAndAddEntityToDiagram)}: Error adding entity to diagram. ElementId = '{element.Id}', Type = '{element.Type}'. Message: {ex.Message}.");
                throw;
            }
        }
    }
}
