using SolManConnector.SapSolManBL.CoronaBL.CoronaElementsFactory;
using SolManConnector.SapSolManService.HelperServices;
using SolManConnector.SapSolManService.Model.SymbioExportStructure;
using SolManConnector.SapSolManService.Model.SymbioExportStructure.Graphic;
using SolManConnector.SymbioServiceBL;
using SolManConnector.Utility;
using Symbio.Service.Core.Data;
using System;
using System.Collections.Generic;
using System.Globalization;
using Serilog;

namespace SolManConnector.SapSolManBL.Facade.DiagramElementsFactory.Shape
{
    /// <summary>
    /// Symbio global task.
    /// </summary>
    public class GlobalTask : DiagramElement
    {
        private readonly ICoronaService _coronaService;

        /// <summary>
        /// Constructor of the class for dependency injection.
        /// </summary>
        /// <param name="symbioService">Symbio processes service.</param>
        /// <param name="coronaService">The corona service.</param>
        public GlobalTask(ISymbioRestBL symbioService, ICoronaService coronaService) : base(symbioService)
        {
            _coronaService = coronaService;
        }

        /// <summary>
        /// Creats and adds global task to diagram.
        /// </summary>
        /// <param name="jsonStructure">Json structure for our message.</param>
        /// <param name="diagram">Diagram class object to be populated.</param>
        /// <param name="element">Symbio element which is being exported.</param>
        /// <param name="processElement">Symbio element which is being exported.</param>
        /// <param name="systemData">Symbio system data.</param>
        public override void CreateAndAddEntityToDiagram(JsonStructure jsonStructure, Diagram diagram, Element<ElementContentProperties> element, Element processElement, ExternalSystemDataSolMan systemData)
        {
            var originalSolmanId = element.GetAttributeValue<string>("customSolmanid");
            // Unlike the other shapes, the generated element id comes from the CreationId rather
            // than the ShapeId, so it stays the same for every shape that shares that CreationId.
            var elementId = String.IsNullOrWhiteSpace(originalSolmanId) ? IdentityManager.GetSolManIds(Convert.ToString(element.CreationId), "ELEMENT", 22) : originalSolmanId;
            var elementGuidId = IdentityManager.GetSolManIds(Convert.ToString(element.Properties.ShapeId), "GUID", 32);
            // The best-practice reference is read for the invariant culture, not for locale 1033.
            var refId = element.GetAttributeValue<string>("BestPracticeId", CultureInfo.InvariantCulture.LCID);
            var elementDescription = IdentityManager.GetSolManIds(Convert.ToString(element.Properties.ShapeId), "NAME", 32);
            var name = element.GetAttributeValue<string>("name", 1033);
            var parentId = AddLaneForDiagramElement(jsonStructure, diagram, element, processElement, systemData);

            var layout = new SolManLayout()
            {
                Concept = "Task",
                Category = 0,
            };

            var entity = new Entity()
            {
                Id = elementId,
                GId = elementGuidId,
                RefId = refId,
                ParentId = parentId,
                Type = "ACTIVITY",
                Name = elementDescription,
                Layout = layout,
                ModelBased = "X"
            };

            // Save process step reference id to Symbio
            SaveProcessStepReferenceIdToSymbio(element, elementId, systemData);

            diagram.SetTexts(name, elementDescription);

            var description = element.GetAttributeValue<string>("description", 1033);
            if (!string.IsNullOrWhiteSpace(description))
            {
                // The cleaned text is stored under a generated DESCRIPTION key; an empty or
                // whitespace description leaves Entity.Description unset.
                description = XmlHelperService.RemoveXmlAttributesAndComments(description);
                entity.Description = IdentityManager.GetSolManIds(Convert.ToString(element.Properties.ShapeId), "DESCRIPTION", 32);
                diagram.SetTexts(description, entity.Description);
            }

            diagram.Entities.Add(entity);
            // Corona elements for the task's content are added to the JSON structure after the
            // task entity.
            _coronaService.AddAllCoronaElementsForContentElements(jsonStructure, element, systemData);
        }

        /// <summary>
        /// Saves the process step reference identifier to symbio.
        /// </summary>
        /// <param name="element">Symbio element which is being exported.</param>
        /// <param name="globalTaskId">The global task identifier.</param>
        /// <param name="systemData">Symbio system data.</param>
        private void SaveProcessStepReferenceIdToSymbio(Element<ElementContentProperties> element, string globalTaskId, ExternalSystemDataSolMan systemData)
        {
            // Only the id, creation id, type and the reference step id attribute are sent, so the
            // update carries just this one value.
            var collection = new ElementCollection
            {
                Elements = new List<Element>()
            };

            // Create Symbio element for new reference step id
            var newSymbioElement = new Element
            {
                Id = element.Id,
                CreationId = element.CreationId,
                Type = element.Type,
            };
            newSymbioElement.SetAttributeValue("customSolmanprocessreferencestepid", CultureInfo.InvariantCulture.LCID, globalTaskId);

            // Add element to Collection
            collection.Elements.Add(newSymbioElement);

            // Send request to Symbio
            _symbioService.CreateOrUpdateElementAsync(
                    collection,
                    systemData.SymbioApiUrl,
                    systemData.SymbioToken,
                    "Processes",
                    "Detail",
                    systemData.MandatoryLanguages,
                    $"{nameof(SaveProcessStepReferenceIdToSymbio)}").Wait();
        }
    }
}
