namespace SolManConnector.SapSolManBL.RemovalBL
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using SolManConnector.SapSolManService.HelperServices;
    using SolManConnector.SapSolManService.Model.SymbioExportStructure;
    using SolManConnector.SapSolManService.SapSolManServiceWrapper;
    using SolManConnector.SymbioServiceBL;
    using Symbio.Service.Core.ConfigStore;
    using Symbio.Service.Core.Data;
    using serilogLogger = Serilog.Log;

    /// <summary>
    /// Class SapRemovalBL. Class that handles the removal of elements in SolMan.
    /// </summary>
    /// <seealso cref="SolManConnector.SapSolManBL.RemovalBL.ISapRemovalBL" />
    public class SapRemovalBL : ISapRemovalBL
    {
        private readonly IConfigStore _configStore;
        private readonly ISapSolManServiceWrapper _solManServiceWrapper;
        private readonly ISymbioRestBL _symbioService;

        /// <summary>
        /// Initializes a new instance of the <see cref="SapRemovalBL"/> class.
        /// </summary>
        /// <param name="solManServiceWrapper">The sap sol man service wrapper.</param>
        /// <param name="symbioService">The symbio service.</param>
        /// <param name="configStore">The configuration store.</param>
        public SapRemovalBL(ISapSolManServiceWrapper solManServiceWrapper, ISymbioRestBL symbioService, IConfigStore configStore)
        {
            _solManServiceWrapper = solManServiceWrapper;
            _configStore = configStore;
            _symbioService = symbioService;
        }

        /// <summary>
        /// Method checking if an element exists in SolMan.
        /// </summary>
        /// <param name="elementChangedData">The element's changed data.</param>
        /// <param name="jsonStructure">The json structure path.</param>
        /// <returns>Boolean value stating if the element exists in SolMan or not.</returns>
        /// <exception cref="System.Exception">Checks if an element exists in SolMan.</exception>
        public bool CheckIfElementExistsInSolMan(ElementCollection elementChangedData, JsonStructure jsonStructure)
        {
            serilogLogger.Verbose("CheckIfElementExistsInSolMan: Started checking if element exists in SolMan.");
            try
            {
                // Only the first element of the collection is examined; any further elements are
                // ignored, and an empty collection throws here and is logged and rethrown below.
                var elementId = Convert.ToString(elementChangedData.Elements[0].Id);
                // The element id is turned into its SolMan form before comparison, because the
                // section nodes carry SolMan ids and not the raw element id.
                var elementIdSolMan = IdentityManager.GetSolManIds(elementId, "ELEMENT", 22);

                var elementExistInSolMan = jsonStructure.SectionNodes.Any(x => x.SectionNodeId == elementIdSolMan);

                serilogLogger.Verbose("CheckIfElementExistsInSolMan: Finished checking if element exists in SolMan.");

                return elementExistInSolMan;
            }
            catch (Exception exception)
            {
                serilogLogger.Error($"CheckIfElementExistsInSolMan: Error checking if element exists in SolMan. {exception.Message}");
                throw;
            }
        }

        /// <summary>
        /// Method that gets the whole structure for an element.
        /// </summary>
        /// <param name="systemData">System information.</param>
        /// <returns>Whole structure for the element to be retrieved.</returns>
        public JsonStructure GetWholeStructure(ExternalSystemDataSolMan systemData)
        {
            serilogLogger.Verbose("GetWholeStructure: Started getting the json structure for deletion.");

            var jsonElementStructureAllNodes = _solManServiceWrapper.GetAllStructure(systemData, null, null, _configStore, "SAP_DEFAULT_SCOPE");

            serilogLogger.Verbose("GetWholeStructure: Finished getting the json structure for deletion.");
            return jsonElementStructureAllNodes;
        }

        /// <summary>
        /// Method that marks an element and its parents for deletion.
        /// </summary>
        /// <param name="elementChangedData">An object containing the changed data.</param>
        /// <param name="jsonStructure">Contains the structure for the element on which the change was made.</param>
        /// <returns>Elements marked for deletion.</returns>
        public JsonStructure MarkElementsForDeletion(ElementCollection elementChangedData, JsonStructure jsonStructure)
        {
            serilogLogger.Verbose("MarkElementsForDeletion: Started to mark elements in json structure for deletion.");
            try
            {
                var sectionNodeForDelete = new List<SectionNode>();
                var elementId = Convert.ToString(elementChangedData.Elements[0].Id);
                var elementIdSolMan = IdentityManager.GetSolManIds(elementId, "ELEMENT", 22);

                // First throws when the element is absent from the structure, so callers are
                // expected to confirm existence beforehand with the check method above.
                var elementNode = jsonStructure.SectionNodes.First(x => x.SectionNodeId == elementIdSolMan);
                elementNode.SectionNodeDeleted = "X";
                sectionNodeForDelete.Add(elementNode);
                serilogLogger.Verbose($"MarkElementsForDeletion: Node {elementNode.SectionNodeId}, {elementNode.SectionNodeObjectType} marked for removal.");

                var end = false;

                while (!end)
                {
                    // Each pass finds the parent whose child list holds the current id; the key of
                    // that entry is the parent id. If no parent lists the id, First throws and the
                    // whole call fails.
                    var itemNode = jsonStructure.SectionStructures.First(x => x.Value.Contains(elementIdSolMan));

                    // The walk continues upward only while the parent has no child other than the
                    // current node, which is the case where removing the child would leave the
                    // parent empty. For example, a folder holding just this process is marked too,
                    // but a folder with two children stops the walk.
                    if (!itemNode.Value.Any(x => x != elementIdSolMan))
                    {
                        var parentId = itemNode.Key;

                        var parentNode = jsonStructure.SectionNodes.First(x => x.SectionNodeId == parentId);

                        // A root node of this type is never marked, so the walk always halts at
                        // the top of the tree even when the root would be left empty.
                        if (parentNode.SectionNodeObjectType != "E2EROOT")
                        {
                            parentNode.SectionNodeDeleted = "X";

                            // The current id moves up to the parent so that the next pass tests
                            // whether the grandparent would be left empty in turn.
                            elementIdSolMan = parentId;

                            sectionNodeForDelete.Add(parentNode);
                            serilogLogger.Verbose($"MarkElementsForDeletion: Node {parentNode.SectionNodeId}, {parentNode.SectionNodeObjectType} marked for removal.");
                        }
                        else
                        {
                            end = true;
                        }
                    }
                    else
                    {
                        end = true;
                    }
                }

                var jsonForDelete = new JsonStructure();
                // Only the last, highest marked node is returned, since removing it takes the
                // whole emptied branch with it. The lower nodes are still flagged in the structure
                // that was passed in.
                jsonForDelete.SectionNodes.Add(sectionNodeForDelete.Last());
                serilogLogger.Verbose("MarkElementsForDeletion: Finished marking elements in json structure for deletion.");

                return jsonForDelete;
            }
            catch (Exception exception)
            {
                serilogLogger.Error($"MarkElementsForDeletion: Error when marking SolMan elements for deletion. {exception.Message}");
                throw;
            }
        }
    }
}
