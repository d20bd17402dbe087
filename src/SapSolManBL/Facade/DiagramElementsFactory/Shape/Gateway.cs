/*
 * Turns a Symbio gateway element into a SolMan GATEWAY entity and adds it to the diagram; the
 * factory maps ruleAnd, ruleOr and ruleXor to this class. The override takes the entity's ids from
 * customSolmanid or the shape id, places the entity in the lane returned by
 * AddLaneForDiagramElement, and stores the English name as diagram text under the generated NAME
 * id. GetDecorator turns the gateway kind into an XML context string in the layout, which is the
 * only value that differs between the three kinds.
 */
using Serilog;
using SolManConnector.SapSolManService.Model.SymbioExportStructure;
using SolManConnector.SapSolManService.Model.SymbioExportStructure.Graphic;
using SolManConnector.SymbioServiceBL;
using Symbio.Service.Core.Data;
using System;
using SolManConnector.SapSolManService.HelperServices;

namespace SolManConnector.SapSolManBL.Facade.DiagramElementsFactory.Shape
{
    /// <summary>
    /// Symbio gateway.
    /// </summary>
    public class Gateway : DiagramElement
    {
        /// <summary>
        /// Gateway constructor.
        /// </summary>
        /// <param name="symbioService">Symbio service.</param>
        public Gateway(ISymbioRestBL symbioService) : base(symbioService)
        {
        }

        /// <summary>
        /// Creats and adds gateway to diagram.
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
                // A non-blank customSolmanid attribute wins over the generated ELEMENT id, so an
                // element that already carries a SolMan id keeps it; GUID and NAME ids are still
                // generated from the shape id.
                var originalSolmanId = element.GetAttributeValue<string>("customSolmanid");
                var elementId = String.IsNullOrWhiteSpace(originalSolmanId) ? IdentityManager.GetSolManIds(Convert.ToString(element.Properties.ShapeId), "ELEMENT", 22) : originalSolmanId;
                var elementGuidId = IdentityManager.GetSolManIds(Convert.ToString(element.Properties.ShapeId), "GUID", 32);
                var entityName = IdentityManager.GetSolManIds(Convert.ToString(element.Properties.ShapeId), "NAME", 32);
                var elementDescription = element.GetAttributeValue<string>("name", 1033);
                // Adds the role and lane to the diagram as a side effect, may call Symbio to read
                // the role, and returns the role id that becomes the entity's ParentId.
                var parentId = AddLaneForDiagramElement(jsonStructure, diagram, element, processElement, systemData);
                var decorator = this.GetDecorator(element.Type);

                var layout = new SolManLayout()
                {
                    Concept = "Gateway",
                    Category = 0,
                    Decorator = decorator
                };

                var entity = new Entity()
                {
                    Id = elementId,
                    GId = elementGuidId,
                    ParentId = parentId,
                    Type = "GATEWAY",
                    Name = entityName,
                    Layout = layout
                };

                // The variable names are swapped compared with the other shapes, but the pattern
                // is the same: the English name is the text and the generated NAME id, also set as
                // Entity.Name, is its key.
                diagram.SetTexts(elementDescription, entityName);
                diagram.Entities.Add(entity);
                Log.Verbose($"{nameof(CreateAndAddEntityToDiagram)}: Finished adding entity to diagram. ElementId = '{element.Id}', Type = '{element.Type}'.");
            }
            catch (Exception ex)
            {
                // A failure after AddLaneForDiagramElement leaves the lane in the diagram without
                // this entity; the exception is rethrown with its stack trace intact.
                Log.Error($"{nameof(CreateAndAddEntityToDiagram)}: Error adding entity to diagram. ElementId = '{element.Id}', Type = '{element.Type}'. Message: {ex.Message}.");
                throw;
            }
        }

        /// <summary>
        /// Gets the decorator.
        /// </summary>
        /// <param name="elementType">Type of the element.</param>
        /// <returns>Decorator.</returns>
        private string GetDecorator(string elementType)
        {
            string inlineDecorator = string.Empty;

            // Maps each gateway type to its marker name, for example ruleXor gives Marker; any
            // other type leaves the string empty, and the method then returns an empty decorator.
            switch (elementType)
            {
                case "ruleAnd":
                    inlineDecorator = "Parallel";
                    break;
                case "ruleOr":
                    inlineDecorator = "Inclusive";
                    break;
                case "ruleXor":
                    inlineDecorator = "Marker";
                    break;
            }

            if (string.IsNullOrEmpty(inlineDecorator))
            {
                return string.Empty;
            }
            // Wraps the marker in an ABAP XML context that starts with a byte order mark
            // character; only DECORATOR1 is filled, and the other decorator slots and flags stay
            // empty.
            return $"\uFEFF<?xml version='1.0'encoding='utf-16'?><asx:abap xmlns:asx='http://www.sap.com/abapxml' version='1.0'><asx:values><CONTEXT><DECORATOR><DECORATOR1>{inlineDecorator}</DECORATOR1><DECORATOR2/><DECORATOR3/></DECORATOR><IS_ADHOC/><IS_COLLAPSED/><IS_NON_INTERRUPTING/><IS_COMPLEX/></CONTEXT></asx:values></asx:abap>";
        }
    }
}
