/*
 * Mirrors a SolMan solution structure into the Symbio process tree. The structure arrives as a
 * JsonStructure holding section nodes and, per node or group id, the ids of its children. Either
 * public import finds the E2EROOT node and its FOLDERGRP group and picks or creates a category for
 * it. It then walks the groups depth first through SynchronizeChildrenNodes, which creates each
 * element, links it under its parent and recurses into the group id it gets back. During the walk
 * two shared collections fill up: processes to release, and diagram ids mapped to created element
 * version ids. Diagrams are synced only once the whole tree exists, and the queued processes are
 * released last.
 */
using Newtonsoft.Json;
using Refit;
using Serilog;
using Symbio.Service.Core.ConfigStore;
using Symbio.Service.Core.Data;
using SolManConnector.SapSolManBL.Exceptions;
using SolManConnector.SapSolManService.HelperServices;
using SolManConnector.SapSolManService.Model.SymbioExportStructure;
using SolManConnector.SapSolManService.Model.SymbioExportStructure.Graphic;
using SolManConnector.SymbioServiceBL;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SolManConnector.SapSolManBL.ExportBL.LibraryExportBL;
using SolManConnector.SapSolManService.Utility;
using SolManConnector.ZFSpecificLogic;
using Symbio.Service.Core;
using Microsoft.Extensions.Configuration;
using System.Threading.Tasks;

namespace SolManConnector.SapSolManBL.ExportBL
{
    public class SolManStructureExportBL : ISolManStructureExportBL
    {
        private readonly IConfigStore _configStore;
        private readonly ISymbioRestBL _symbioService;
        private readonly ISolManDiagramExportBL _solManDiagramExportBL;
        /// <summary>
        /// In this class it is used only to attach SolMan related documents as "guidelines" in
        /// CreateSymbioElement.
        /// </summary>
        protected readonly ISolManExportFacade _solManExportFacade;
        private readonly IZFSpecificLogic _zfSpecificService;

        public SolManStructureExportBL(ISymbioRestBL symbioService, IConfigStore configStore, ISolManDiagramExportBL solManDiagramExportBL,
            ISolManExportFacade solManExportFacade, IZFSpecificLogic zfSpecificService)
        {
            _configStore = configStore;
            _symbioService = symbioService;
            _solManDiagramExportBL = solManDiagramExportBL;
            _solManExportFacade = solManExportFacade;
            _zfSpecificService = zfSpecificService;
        }

        /// <summary>
        /// Returns false without creating anything when there is no E2EROOT node or it has no
        /// FOLDERGRP child, and false when the category can't be made. Otherwise it returns the
        /// child sync result, which is false if any branch failed, even though diagram sync and
        /// releases still ran. Exceptions from the category step or from a release are not caught
        /// here.
        /// </summary>
        public bool ImportBestPracticeStructureToSymbio(ExternalSystemDataSolMan systemData, JsonStructure jsonStructure, string scopeName)
        {
            // Only the first E2EROOT node is used; the children of its FOLDERGRP group become the
            // children of the new category.
            var rootSectionNode = jsonStructure.SectionNodes.FirstOrDefault(x => x.SectionNodeObjectType.Equals("E2EROOT"));
            if (rootSectionNode == null)
                return false;
            var e2EStructureRootId = GetSolManGroupId(jsonStructure, rootSectionNode.SectionNodeId, "FOLDERGRP");
            if (e2EStructureRootId == null)
                return false;
            if (!AddBestPracticePackageCategory(systemData, rootSectionNode.SectionNodeId, e2EStructureRootId, scopeName, out var bestPracticeFolder))
                return false;
            // diagramElements maps a SolMan diagram node id to the created Symbio element's
            // VersionId as a string. elementsToRelease gathers main and sub processes in the order
            // they were created.
            var diagramElements = new Dictionary<string, string>();
            var elementsToRelease = new List<(Element element, string solManId)>();
            var syncResult = SynchronizeChildrenNodes(jsonStructure, e2EStructureRootId, bestPracticeFolder, systemData, elementsToRelease, diagramElements, true);
            // Runs after the walk because SynchronizeDiagram receives the whole diagramElements
            // map, which is complete only once every element has been created.
            SynchronizeAllDiagrams(systemData, diagramElements, jsonStructure);
            // The walk is depth first, so parents come before their children here. A release that
            // throws leaves the loop, and every later element stays unreleased.
            foreach (var element in elementsToRelease)
            {
                ReleaseElement(element, systemData);
            }

            return syncResult;
        }


        /// <summary>
        /// Unlike the best practice import, this reuses an existing category identified by
        /// categoryId and doesn't make elements read-only. Non best practice sub-processes get the
        /// initial-sync and diagram-type attributes instead, in CreateSymbioElement.
        /// </summary>
        public bool ImportNonBestPracticeProcessStructureToSymbio(ExternalSystemDataSolMan systemData, JsonStructure jsonStructure, string scopeName, string categoryId)
        {
            var rootSectionNode = jsonStructure.SectionNodes.FirstOrDefault(x => x.SectionNodeObjectType.Equals("E2EROOT"));
            if (rootSectionNode == null)
                return false;
            var e2EStructureRootId = GetSolManGroupId(jsonStructure, rootSectionNode.SectionNodeId, "FOLDERGRP");
            if (e2EStructureRootId == null)
                return false;
            var categoryElement = _symbioService.GetElement(categoryId, "Processes", "tree", systemData.SymbioApiUrl, systemData.SymbioToken);
            // Tagging the category with the E2E root's group id and node id ties it to SolMan's
            // root the same way CreateBestPracticePackageCategory tags a new category.
            categoryElement.SetAttributeValue("customSolmangroupid", CultureInfo.InvariantCulture.LCID, e2EStructureRootId);
            categoryElement.SetAttributeValue("customSolmanid", CultureInfo.InvariantCulture.LCID, rootSectionNode.SectionNodeId);
            // The update is waited for, so the child sync below starts on the updated category and
            // a failed update fails the import.
            _symbioService.CreateOrUpdateElementAsync(new ElementCollection()
            {
                Elements = new List<Element>{ categoryElement }
            }, systemData.SymbioApiUrl, systemData.SymbioToken, "Processes", "Detail", systemData.MandatoryLanguages, nameof(ImportNonBestPracticeProcessStructureToSymbio)).Wait();
            var diagramElements = new Dictionary<string, string>();
            var elementsToRelease = new List<(Element element, string solManId)>();
            var syncResult = SynchronizeChildrenNodes(jsonStructure, e2EStructureRootId, categoryElement, systemData, elementsToRelease, diagramElements, false);
            SynchronizeAllDiagrams(systemData, diagramElements, jsonStructure);
            foreach (var element in elementsToRelease)
            {
                ReleaseElement(element, systemData);
            }

            return syncResult;

        }



        /// <summary>
        /// A failing diagram is logged with its SolMan id and swallowed, so it neither stops the
        /// other diagrams nor changes the import result. At most two diagrams are synced at once,
        /// and every worker gets the same dictionary.
        /// </summary>
        private void SynchronizeAllDiagrams(ExternalSystemDataSolMan systemData, Dictionary<string, string> diagramElements, JsonStructure jsonStructure)
        {
            Parallel.ForEach(diagramElements,
                new ParallelOptions()
                {
                    MaxDegreeOfParallelism = 2
                },
                diagramElement =>
                {
                    Log.Information("{method}: Sync of diagram started. Id={id}", nameof(SynchronizeAllDiagrams), diagramElement.Key);
                    try
                    {
                        SynchronizeDiagram(systemData, diagramElement.Value, diagramElement.Key, jsonStructure, diagramElements);

                        Log.Information("{method}: Sync of diagram finished. Id={id}", nameof(SynchronizeAllDiagrams), diagramElement.Key);
                    }
                    catch (Exception e)
                    {
                        Log.Error("{method}: Sync of diagram failed. Id={id}. Error message {error}. InnerException: {inner}", new object[] { nameof(SynchronizeAllDiagrams), diagramElement.Key,
                            e.Message, e.InnerException?.Data });
                    }
                });
        }

        /// <summary>
        /// The out value stays null on every false return. A process house must exist in the
        /// Processes tree. The SAP root is then fetched or created under it, and the new category
        /// is created and linked under that root. Exceptions are logged and rethrown, so the import
        /// fails instead of returning false.
        /// </summary>
        private bool AddBestPracticePackageCategory(ExternalSystemDataSolMan systemData, string e2eRootId, string e2eRootGroupId, string scopeName, out Element createdCategory)
        {
            createdCategory = null;
            Log.Verbose("{method}: Adding best practice package to Process house child started.", nameof(AddBestPracticePackageCategory));
            try
            {
                var elements = _symbioService.GetElements(systemData.SymbioApiUrl, systemData.SymbioToken, "Processes", "tree");
                // A tenant without a processHouse element gets false before anything is created.
                if (elements.Count == 0 || !elements.Elements.Any(x => x.Type.Equals("processHouse")))
                {
                    Log.Error("{method}: No process house element for this tenant.", nameof(AddBestPracticePackageCategory));
                    return false;
                }

                var processHouse = elements.Elements.Find(x => x.Type.Equals("processHouse"));
                var rootSapElement = GetOrCreateSapRootElement(systemData, processHouse);
                // The package counter is raised and saved inside this call before the category is
                // posted, so a failed create still uses up a number.
                var elementsToAdd = CreateBestPracticePackageCategory(systemData, e2eRootId, e2eRootGroupId, scopeName);
                if (elementsToAdd.Count == 0 || !elementsToAdd.Elements.Any(x => x.Type.Equals("subCategory")))
                    return false;
                // The first returned element is taken as the category; the check above only needs
                // some subCategory among the results.
                createdCategory = elementsToAdd.Elements.FirstOrDefault();
                createdCategory.RemoveUnnecessaryAttributes();
                ConnectSymbioElementToParent(systemData, rootSapElement, createdCategory);
                Log.Verbose("{method}: Adding best practice package to Process house child finished.", nameof(AddBestPracticePackageCategory));
            }
            catch (Exception ex)
            {
                Log.Error("{method}: Error: Adding best practice package to Process house child failed. Error message {ex.Message}. Inner exception: {inner}", nameof(AddBestPracticePackageCategory), ex.Message, ex.InnerException?.Data);
                throw;
            }

            return true;
        }



        /// <summary>
        /// Replaces the owner set in SetAttributesForElement with the Symbio user whose
        /// customSapuserid matches the node's first TEAMMEMBERID value. This happens only if that
        /// user has the required role; otherwise the element keeps its earlier owner. By default
        /// the node's own team member is used and must be an architect.
        /// </summary>
        private void AddResponsibleUser(Element symbioElement, SectionNode elementSectionNode, ExternalSystemDataSolMan systemData, JsonStructure jsonStructure)
        {
            var symbioUserElementRole = "architect";
            var symbioUserSolManId = elementSectionNode.SectionNodeAttributes.Find(x =>
                x.AttributeType == "TEAMMEMBERID")?.Values?.FirstOrDefault();
            // A missing or non-boolean config value parses to false, which means non-legacy.
            bool.TryParse(_configStore.GetAsync($"legacyProcessSync_{systemData.SymbioTenantId}").Result, out var isLegacyProcessSync);
            // In legacy mode, diagram nodes take the team member of the node returned in
            // GetParentNode's second out parameter and need the editor role. If that node is null,
            // the id becomes null and the method returns.
            if (isLegacyProcessSync && (elementSectionNode.SectionNodeObjectType == "COLLABDIA" || elementSectionNode.SectionNodeObjectType == "PROCDIA"))
            {
                jsonStructure.GetParentNode(elementSectionNode.SectionNodeId, out var _, out var mainProcessSectionNode);
                symbioUserSolManId = mainProcessSectionNode?.SectionNodeAttributes.Find(x =>
                    x.AttributeType == "TEAMMEMBERID")?.Values?.FirstOrDefault();
                symbioUserElementRole = "editor";
            }
            if (string.IsNullOrWhiteSpace(symbioUserSolManId))
                return;
            // Leading zeros are stripped to match customSapuserid: "0000123" becomes "123". An
            // all-zero id such as "000" trims to "" and is set back to "0".
            symbioUserSolManId = symbioUserSolManId.TrimStart('0');
            if (string.IsNullOrEmpty(symbioUserSolManId))
                symbioUserSolManId = "0";
            // Only the first user matching the filter is considered. A null at any step of the
            // lookup leaves the element unchanged.
            var responsibleUserElement = _symbioService.GetElements(systemData.SymbioApiUrl, systemData.SymbioToken, "users", "Detail", null, $"customSapuserid -eq '{symbioUserSolManId}'")?.Elements?.FirstOrDefault();
            if (responsibleUserElement == null || !IsInRole(responsibleUserElement, symbioUserElementRole))
                return;
            // Removing first lets the owner relation end up as a one-item list holding just this
            // user's Id and Type, whether or not an owner was set before.
            symbioElement.Related.Remove(nameof(RelationsTypes.owner));
            symbioElement.Related.Add(nameof(RelationsTypes.owner),
                new List<Element>() { new Element()
                {
                    Id = responsibleUserElement.Id,
                    Type = responsibleUserElement.Type
                }
                });
        }

        /// <summary>
        /// The SAP root id is cached per tenant under sapProcessesRoot_&lt;tenant&gt;. If a stored
        /// id no longer returns an element, a new root is created and its id overwrites the stored
        /// one.
        /// </summary>
        private Element GetOrCreateSapRootElement(ExternalSystemDataSolMan systemData, Element processHouse)
        {
            var sapRootKey = _configStore.GetAsync($"sapProcessesRoot_{systemData.SymbioTenantId}").Result;
            if (!string.IsNullOrEmpty(sapRootKey))
            {
                var sapRoot = _symbioService.GetElement(sapRootKey, "Processes", "Detail", systemData.SymbioApiUrl, systemData.SymbioToken);
                if (sapRoot != null)
                    return sapRoot;
            }
            var elementsToAdd = new ElementCollection();
            var sapRootElementList = new List<Element>();
            var sapRootElement = new Element
            {
                Type = "subCategory",
                SetReadOnly = true
            };
            CommonSymbioUtility.SetNameForEveryMandatoryLanguage("SAP Best practice package", systemData, sapRootElement);
            sapRootElementList.Add(sapRootElement);
            elementsToAdd.Elements = sapRootElementList;
            elementsToAdd.Count = 1;
            var addResult = _symbioService.CreateOrUpdateElementAsync(elementsToAdd, systemData.SymbioApiUrl, systemData.SymbioToken, "Processes", "Detail", systemData.MandatoryLanguages, nameof(GetOrCreateSapRootElement)).Result;
            var sapRootCreatedElement = addResult?.Elements?.FirstOrDefault();

            // A create call that returns no element fails the whole category step with a
            // BusinessLogicException.
            if (sapRootCreatedElement == null)
                throw new BusinessLogicException("Error creating root element for SAP Best practice package.");

            sapRootCreatedElement.RemoveUnnecessaryAttributes();
            ConnectSymbioElementToParent(systemData, processHouse, sapRootCreatedElement);
            // The id is stored only after the root has been linked under the process house. If
            // linking throws, nothing is stored and the next run creates another root.
            _configStore.AddOrUpdateAsync($"sapProcessesRoot_{systemData.SymbioTenantId}", Convert.ToString(sapRootCreatedElement?.Id)).Wait();
            return sapRootCreatedElement;
        }

        /// <summary>
        /// Links the child by posting the parent in "tree" view with that child as its only entry.
        /// The parent instance is changed in place: its attributes are stripped and its Children
        /// and Content cleared, so the caller's object no longer holds what it had before. Callers
        /// in this class ignore the returned collection. Errors are logged with both ids and
        /// rethrown.
        /// </summary>
        private ElementCollection ConnectSymbioElementToParent(ExternalSystemDataSolMan systemData, Element parentElement, Element childElement)
        {
            Log.Verbose($"{nameof(ConnectSymbioElementToParent)}: Started: Connecting parent and child element started." +
                        $"Parent:{parentElement.Id}, child:{childElement.Id}");
            try
            {
                var connectElementElementCollection = new ElementCollection();
                var connectElementElementsList = new List<Element>();
                parentElement.RemoveUnnecessaryAttributes();
                parentElement.Children.Clear();
                parentElement.Content.Clear();
                parentElement.Children.Add(childElement);
                connectElementElementsList.Add(parentElement);
                connectElementElementCollection.Elements = connectElementElementsList;
                connectElementElementCollection.Count = 1;
                var connectAddResult = _symbioService.CreateOrUpdateElementAsync(connectElementElementCollection, systemData.SymbioApiUrl, systemData.SymbioToken, "Processes", "tree", systemData.MandatoryLanguages, nameof(ConnectSymbioElementToParent)).Result;
                Log.Verbose($"{nameof(ConnectSymbioElementToParent)}: Finished: Connecting parent and child element started." +
                            $"Parent:{parentElement.Id}, child:{childElement.Id}");
                return connectAddResult;
            }
            catch (Exception e)
            {
                Log.Error($"{nameof(ConnectSymbioElementToParent)}: Error: Connecting parent and child element failed ." +
                          $"Parent:{parentElement.Id}, child:{childElement.Id}. {e.Message}");
                throw;
            }
        }

        /// <summary>
        /// Returns (null, null) when no element could be built, for an unknown node id or an
        /// unmapped node type; SynchronizeChildrenNodes then skips that child and its subtree.
        /// Otherwise it returns the created element and the SolMan group id whose children form the
        /// next level, or null when nothing below should be walked.
        /// </summary>
        private (Element element, string subGroup) CreateAndAddElementToProcessHouseStructure(Element symbioParent, JsonStructure jsonStructure, string solManElementId, ExternalSystemDataSolMan systemData, List<(Element element, string solManId)> elementsToRelease, Dictionary<string, string> diagramElements, bool isBestPracticeSync)
        {
            Log.Verbose("{method}: Creating and Adding element started.Id: {solManElementId}", nameof(CreateAndAddElementToProcessHouseStructure), solManElementId);
            try
            {
                // The legacy flag is read from config again for every element; a missing or
                // non-boolean value counts as false.
                bool.TryParse(_configStore.GetAsync($"legacyProcessSync_{systemData.SymbioTenantId}").Result, out var isLegacyProcessSync);
                var (symbioElementResult, subGroupId) = CreateSymbioElement(jsonStructure, solManElementId, systemData, isBestPracticeSync, isLegacyProcessSync);
                var symbioElement = symbioElementResult?.Elements?.FirstOrDefault();
                if (symbioElement == null)
                    return (null, null);
                symbioElement.RemoveUnnecessaryAttributes();
                ConnectSymbioElementToParent(systemData, symbioParent, symbioElement);
                // Only process elements are queued; they are released after all diagrams have been
                // synced.
                if (symbioElement.Type == "mainProcess" || symbioElement.Type == "subProcess")
                {
                    elementsToRelease.Add((symbioElement, solManElementId));
                }

                if (symbioElement.Type.Equals("subProcess") && isLegacyProcessSync && subGroupId != null)
                {
                    jsonStructure.SectionStructures.TryGetValue(subGroupId, out var children);
                    // In legacy mode a sub-process stands in for its first diagram: the diagram
                    // node under the subgroup is taken as the element to queue, and the subgroup
                    // is cleared so no deeper levels are walked. A sub-process without a diagram
                    // group, or with an empty one, keeps its own id, which has no graphic, so no
                    // diagram is queued.
                    solManElementId = children?.FirstOrDefault() ?? solManElementId;
                    subGroupId = null;
                }
                // The type is looked up after the legacy swap. In legacy mode the diagram node's
                // type decides whether a diagram is queued; the queue key is the diagram id, but
                // the value is the sub-process's version id.
                var solManElementType = jsonStructure.SectionNodes?.FirstOrDefault(x => x.SectionNodeId.Equals(solManElementId))?.SectionNodeObjectType;
                AddDiagramElementToList(jsonStructure, solManElementId, diagramElements, symbioElement, solManElementType);

                Log.Information("{method}: Creating and Adding element finished. Id: {solManElementId}", nameof(CreateAndAddElementToProcessHouseStructure), solManElementId);
                return (symbioElement, subGroupId);
            }
            catch (Exception e)
            {
                Log.Error("{method}: Error: Creating and Adding element failed.{solManElementId}.Error: {ex.Message}. Inner exception: {inner}", new object[] { nameof(CreateAndAddElementToProcessHouseStructure), solManElementId, e.Message, e.InnerException?.Data });
                throw;
            }
        }

        /// <summary>
        /// Queues a diagram only if it is in the Graphic's DiagramsDictionary, its subtype is not
        /// SYST, its node sits two levels below a parent (a group, then the group's owner), and it
        /// isn't queued already.
        /// </summary>
        private void AddDiagramElementToList(JsonStructure jsonStructure, string solManElementId, Dictionary<string, string> diagramElements, Element createdElement, string solManElementType)
        {
            jsonStructure.Graphic.GraphicNode.DiagramsDictionary.TryGetValue(solManElementId, out var diagram);
            if (diagram == null)
                return;
            if (diagram.Attributes.SubType.Equals("SYST"))
            {
                Log.Warning("{MethodName}: Collaboration diagram (ID = {DiagramId}) cannot be added. SubType \"SYST\" not supported.", nameof(AddDiagramElementToList), solManElementId);
                return;
            }

            // Parents are found by reverse lookup in SectionStructures: the key whose child list
            // contains the id. For example, diagram D listed by group G, and G listed by process
            // P, gives parentGroupId G and parentMainProcessId P.
            var parentGroupId = jsonStructure.SectionStructures.FirstOrDefault(x => x.Value.Contains(solManElementId)).Key;
            if (parentGroupId == null)
                return;
            var parentMainProcessId = jsonStructure.SectionStructures.FirstOrDefault(x => x.Value.Contains(parentGroupId)).Key;
            if (parentMainProcessId == null)
                return;
            if (solManElementType.Equals("PROCDIA") && !diagramElements.ContainsKey(solManElementId))
                diagramElements.Add(solManElementId, Convert.ToString(createdElement.VersionId));
            else if (solManElementType.Equals("COLLABDIA") && !diagramElements.ContainsKey(solManElementId))
            {
                // A COLLABDIA is queued only if it has exactly one POOL entity and that pool's id
                // equals the node two levels up, P in the example. Zero pools, several pools, or a
                // single pool with another id all take the else branch and log the warning.
                var poolEntities = diagram.Entities.Where(x => x.Type.Equals("POOL")).ToList();
                if (poolEntities.Count == 1 && poolEntities.FirstOrDefault().Id.Equals(parentMainProcessId))
                {
                    diagramElements.Add(solManElementId, Convert.ToString(createdElement.VersionId));
                } else
                {
                    Log.Warning("{MethodName}: Collaboration diagram (ID = {DiagramId}) cannot be added. Collaboration diagram has more then one POOL.", nameof(AddDiagramElementToList), solManElementId);
                }
            }
        }

        /// <summary>
        /// A diagram id missing from SectionNodes, or a node type other than PROCDIA or COLLABDIA,
        /// is ignored without logging.
        /// </summary>
        private void SynchronizeDiagram(ExternalSystemDataSolMan systemData, string createdElementVersionId, string solManElementId, JsonStructure jsonStructure, Dictionary<string, string> diagramElements)
        {
            var solManElementType = jsonStructure.SectionNodes?.FirstOrDefault(x => x.SectionNodeId.Equals(solManElementId))?.SectionNodeObjectType;
            if (string.IsNullOrWhiteSpace(solManElementType))
                return;
            if (solManElementType.Equals("PROCDIA") || solManElementType.Equals("COLLABDIA"))
                _solManDiagramExportBL.SynchronizeDiagram(systemData, createdElementVersionId, solManElementId, jsonStructure, diagramElements);
        }

        /// <summary>
        /// Waits for the state change, so errors reach the release loop in the import. Only main
        /// and sub processes are changed.
        /// </summary>
        private void ReleaseElement((Element element, string solManId) element, ExternalSystemDataSolMan systemData)
        {
            var symbioElement = element.element;
            if ((symbioElement?.Type == "mainProcess") || (symbioElement?.Type == "subProcess"))
                _symbioService.ChangeElementStateAsync("released", symbioElement, systemData).Wait();
        }

        /// <summary>
        /// Creates a read-only subCategory named "&lt;scope or default&gt; &lt;counter&gt; &lt;UTC
        /// date as yyyy.MM.dd&gt;". For example, scope "Finance" with counter 3 gives "Finance 3 "
        /// followed by the date.
        /// </summary>
        private ElementCollection CreateBestPracticePackageCategory(ExternalSystemDataSolMan systemData, string e2eRootId, string e2eRootGroupId, string scopeName)
        {
            var elementsToAdd = new ElementCollection();
            var e2EStructureRootElements = new List<Element>();
            
            var bestPracticePackageCounter = GetBestPracticeCategoryCounter(systemData, scopeName);
            var e2EStructureRoot = new Element
            {
                Type = "subCategory",
                SetReadOnly = true
            };
            var baseName = scopeName ?? "SAP Best practice package";
            var nameOfCategory = $"{baseName} {bestPracticePackageCounter} {DateTime.UtcNow:yyyy.MM.dd}";
            CommonSymbioUtility.SetNameForEveryMandatoryLanguage(nameOfCategory, systemData, e2EStructureRoot);

            // The category stands for SolMan's E2E root, as the category of a non best practice
            // import does, so a sync of a process under it stops its root path there.
            e2EStructureRoot.SetAttributeValue("customSolmangroupid", CultureInfo.InvariantCulture.LCID, e2eRootGroupId);
            e2EStructureRoot.SetAttributeValue("customSolmanid", CultureInfo.InvariantCulture.LCID, e2eRootId);
            e2EStructureRootElements.Add(e2EStructureRoot);
            elementsToAdd.Elements = e2EStructureRootElements;
            elementsToAdd.Count = 1;

            return _symbioService.CreateOrUpdateElementAsync(elementsToAdd, systemData.SymbioApiUrl,
                systemData.SymbioToken, "Processes", "Detail", systemData.MandatoryLanguages, nameof(CreateBestPracticePackageCategory)).Result;
        }

        /// <summary>
        /// A per-tenant, per-scope counter kept in config under
        /// bestPracticeCategoryNumber_&lt;tenant&gt;_&lt;scope&gt;. A blank or missing value gives
        /// 1; a stored "2" gives 3, which is written back and returned. A non-numeric stored value
        /// makes Convert.ToInt32 throw. A null scopeName leaves the key ending in the underscore.
        /// </summary>
        private int GetBestPracticeCategoryCounter(ExternalSystemDataSolMan systemData, string scopeName)
        {
            var bestPracticeCategoryCounter = 1;
            var currentCounterValue = _configStore.GetAsync("bestPracticeCategoryNumber_" + systemData.SymbioTenantId + "_" + scopeName).Result;
            if (!string.IsNullOrWhiteSpace(currentCounterValue))
                bestPracticeCategoryCounter = Convert.ToInt32(currentCounterValue) + 1;
            _configStore.AddOrUpdateAsync("bestPracticeCategoryNumber_" + systemData.SymbioTenantId + "_" + scopeName, bestPracticeCategoryCounter.ToString()).Wait();
            return bestPracticeCategoryCounter;
        }

        /// <summary>
        /// Builds one Symbio element from a SolMan node. Returns the create result plus the SolMan
        /// group id whose children form the node's next level. Main and sub processes are posted
        /// twice: first to get an Id for related documents, then with their final flags.
        /// </summary>
        private (ElementCollection symbioElementResult, string subGroupId) CreateSymbioElement(JsonStructure jsonStructure, string solManElementId, ExternalSystemDataSolMan systemData, bool isBestPracticeSync, bool isLegacy)
        {
            Log.Verbose("CreateSymbioElement:  Creating of Symbio element started. Element id:" + solManElementId + ".");
            try
            {
                var elementsToAdd = new ElementCollection();
                var symbioElementsList = new List<Element>();
                var isLastFolder = false;
                SectionNode subNode = null;
                SectionNode subGroup;
                var solManElement = jsonStructure.SectionNodes.FirstOrDefault(x => x.SectionNodeId.Equals(solManElementId));
                if (solManElement == null)
                {
                    Log.Error("CreateSymbioElement: Error: Creating of Symbio element failed. Element id:" + solManElementId + ". The element with such id doesn't exist in jsonStructure" );
                    return (null, null);
                }
                // Only the first child group of type FOLDERGRP or PROCGRP is examined. subNode is
                // the first of that group's children in SectionNodes order, not in child-list
                // order.
                var allowedSubGroups = new HashSet<string> { "FOLDERGRP", "PROCGRP" };
                jsonStructure.SectionStructures.TryGetValue(solManElementId, out var subGroupChildren);
                if (subGroupChildren != null)
                {
                    subGroup = jsonStructure.SectionNodes.FirstOrDefault(x => subGroupChildren.Contains(x.SectionNodeId) &&
                                                                              allowedSubGroups.Contains(x.SectionNodeObjectType));
                    if (subGroup != null)
                    {
                        jsonStructure.SectionStructures.TryGetValue(subGroup.SectionNodeId, out var subChildren);
                        if (subChildren != null)
                            subNode = jsonStructure.SectionNodes.FirstOrDefault(x => subChildren.Contains(x.SectionNodeId));
                    }
                }

                // A folder whose group holds a SCN node is the last folder level and becomes a
                // mainProcess. Example: FOLDER F with group G listing SCN S makes F a mainProcess;
                // if G lists another FOLDER instead, F becomes a subCategory.
                if (subNode?.SectionNodeObjectType.Equals("SCN") ?? false)
                    isLastFolder = true;
                var (elementType, groupType) = GetElementAndGroupType(solManElement.SectionNodeObjectType, isLegacy, isLastFolder);
                if (elementType == null)
                {
                    Log.Error("CreateSymbioElement: Error: Creating of Symbio element failed. Element id:" + solManElementId + ". The element type or group type couldn't be resolved ");
                    return (null, null);
                }
                // For diagram nodes groupType is null, so no group id is found and the walk stops
                // below them.
                var solMangroupId = GetSolManGroupId(jsonStructure, solManElementId, groupType);

                var symbioElement = SetAttributesForElement(solManElementId, solManElement, elementType, solMangroupId, systemData);

                // The first post supplies the Id that ManageRelatedDocuments needs to attach the
                // node's related documents as guidelines.
                if (symbioElement.Type.Equals("subProcess") || symbioElement.Type.Equals("mainProcess"))
                {
                    AddResponsibleUser(symbioElement, solManElement, systemData, jsonStructure);
                    var symbioElementResult = _symbioService.CreateOrUpdateElementAsync(new ElementCollection { Elements = new List<Element>() {symbioElement} }, systemData.SymbioApiUrl,
                        systemData.SymbioToken, "Processes", "Detail", systemData.MandatoryLanguages, nameof(CreateSymbioElement)).Result;
                    symbioElement.Id = symbioElementResult?.Elements[0]?.Id;
                    _solManExportFacade.ManageRelatedDocuments<ProcessStepOriginalExport>(solManElement.SectionNodeId, symbioElement, "guidelines", jsonStructure, systemData);
                }
                
                // Best practice elements become read-only. Non best practice sub-processes are
                // instead flagged as initially synced and store their SolMan node type: PROC in
                // legacy mode, otherwise PROCDIA or COLLABDIA.
                if(isBestPracticeSync)
                    symbioElement.SetReadOnly = true;
                else if (symbioElement.Type.Equals("subProcess"))
                {
                    symbioElement.SetAttributeValue("customSolmanInitialysynced", CultureInfo.InvariantCulture.LCID, true);
                    symbioElement.SetAttributeValue("customSolmandiagramtype", CultureInfo.InvariantCulture.LCID, solManElement.SectionNodeObjectType);
                }
                
                symbioElementsList.Add(symbioElement);
                elementsToAdd.Elements = symbioElementsList;
                elementsToAdd.Count = 1;
                // For processes this second post carries the Id set from the first one.
                var addResult = _symbioService.CreateOrUpdateElementAsync(elementsToAdd, systemData.SymbioApiUrl,
                    systemData.SymbioToken, "Processes", "Detail", systemData.MandatoryLanguages, nameof(CreateSymbioElement)).Result;


                return (addResult, solMangroupId);
            }
            catch (Exception ex)
            {
                Log.Error("CreateSymbioElement: Error: Creating of Symbio element failed. Element id:" + solManElementId + ". " + ex.Message);
                throw;
            }
        }

        private bool ElementIsMainOrSubProcess(Element element)
        {
            return element.Type == "mainProcess" || element.Type == "subProcess";
        }
        
        /// <summary>
        /// Builds an element that is not yet saved. Its name is the first DESCRIPTION value, or
        /// "Undefined name" when that is blank. It carries the SolMan ids, the HTML-decoded MEMO as
        /// its description in every mandatory language, owner and author relations, and a revision
        /// reason for processes.
        /// </summary>
        private Element SetAttributesForElement(string solManElementId, SectionNode solManElement, string elementType, string solMangroupId, ExternalSystemDataSolMan systemData)
        {
            var elementName = solManElement.SectionNodeAttributes.Find(x => x.AttributeType.Equals("DESCRIPTION"))
                ?.Values?.FirstOrDefault();
            if (string.IsNullOrWhiteSpace(elementName))
                elementName = "Undefined name";
            var symbioElement = new Element
            {
                Type = elementType
            };

            CommonSymbioUtility.SetNameForEveryMandatoryLanguage(elementName, systemData, symbioElement);

            // The group id is left out when blank, as it is for diagram nodes; customSolmanid is
            // always set.
            if (!string.IsNullOrWhiteSpace(solMangroupId))
                symbioElement.SetAttributeValue("customSolmangroupid", CultureInfo.InvariantCulture.LCID, solMangroupId);
            symbioElement.SetAttributeValue("customSolmanid", CultureInfo.InvariantCulture.LCID, solManElementId);
            
            
            var description = solManElement.SectionNodeAttributes.Find(x => x.AttributeType.Equals("MEMO"))
                ?.Values?.FirstOrDefault();
            foreach (var languageCode in systemData.MandatoryLanguages)
            {
                if (!string.IsNullOrWhiteSpace(description))
                    symbioElement.SetAttributeValue("description", languageCode, CommonUtility.ToHtmlDecoded(description));
            }

            // When zf_role_<tenant> is set, processes get that role through
            // AttachResponsibleRoleToElement. Only if that returns false does the token proxy
            // become owner, so a successful attach adds no owner here.
            var responsibleRoleId = _configStore.GetAsync("zf_role_" + systemData.SymbioTenantId).Result;
            if (ElementIsMainOrSubProcess(symbioElement) && !string.IsNullOrEmpty(responsibleRoleId))
            {
                if (!_zfSpecificService.AttachResponsibleRoleToElement(symbioElement, responsibleRoleId, systemData))
                {
                    symbioElement.Related.Add(nameof(RelationsTypes.owner), new List<Element> { _symbioService.GetSymbioTokenProxy(systemData) });
                }
            }
            else
            {
                symbioElement.Related.Add(nameof(RelationsTypes.owner), new List<Element> { _symbioService.GetSymbioTokenProxy(systemData) });
            }
            // The author is always the token proxy, whatever happened with the owner.
            symbioElement.Related.Add(nameof(RelationsTypes.author), new List<Element> { _symbioService.GetSymbioTokenProxy(systemData) });

            //Reason for revision - SolMan
            if (solManElement.SectionNodeObjectType != null && (elementType == "subProcess" || elementType == "mainProcess"))
                symbioElement.SetAttributeValue("reasonForRevision", CultureInfo.InvariantCulture.LCID, "SolMan element.");

            return symbioElement;
        }

        /// <summary>
        /// Returns the id of the first child, in group-list order, whose node type equals
        /// groupType. Returns null for a null groupType, a missing or empty child list, or no
        /// match. Example: process P listing [D], with D of type DIAGRAMGRP and groupType
        /// DIAGRAMGRP, returns D.
        /// </summary>
        private string GetSolManGroupId(JsonStructure jsonStructure, string parentId, string groupType)
        {
            if (groupType == null)
                return null;
            jsonStructure.SectionStructures.TryGetValue(parentId, out var childrenIds);
            if (childrenIds == null || !childrenIds.Any())
                return null;
            foreach (var childId in childrenIds)
            {
                var childSolManElement = jsonStructure.SectionNodes.FirstOrDefault(x => x.SectionNodeId.Equals(childId));
                if (childSolManElement != null && childSolManElement.SectionNodeObjectType.Equals(groupType))
                    return childSolManElement.SectionNodeId;
            }
            return null;
        }

        /// <summary>
        /// Maps a SolMan node type to a Symbio element type and to the group type under which its
        /// children are found. PROC becomes a mainProcess normally and a subProcess in legacy mode;
        /// both look under DIAGRAMGRP. Unlisted types, such as E2EROOT or group types, give (null,
        /// null), which CreateSymbioElement logs and skips.
        /// </summary>
        private (string elementType, string groupType) GetElementAndGroupType(string sectionNodeObjectType, bool legacySync, bool lastFolder)
        {
            switch (sectionNodeObjectType)
            {
                case "FOLDER":
                    if (!lastFolder)
                        return ("subCategory", "FOLDERGRP");
                    return ("mainProcess", "FOLDERGRP");
                case "SCN":
                    return ("mainProcess", "PROCGRP");
                case "PROC":
                    if (!legacySync)
                        return ("mainProcess", "DIAGRAMGRP");
                    return ("subProcess", "DIAGRAMGRP");
                case "PROCDIA":
                case "COLLABDIA":
                    return ("subProcess", null);
                default:
                    return (null, null);
            }
        }


        /// <summary>
        /// groupParentId is the SolMan group whose children are created under symbioParent. A blank
        /// or childless group returns true, which ends the recursion. Each child is created, linked
        /// and fully walked before the next sibling starts.
        /// </summary>
        private bool SynchronizeChildrenNodes(
            JsonStructure jsonStructure,
            string groupParentId,
            Element symbioParent,
            ExternalSystemDataSolMan systemData,
            List<(Element element, string solManId)> elementsToRelease,
            Dictionary<string, string> diagramElements,
            bool isBestPracticeSync)
        {
            var result = true;
            // 1033 is the en-US LCID; the name is read only for the log lines.
            var symbioParentName = symbioParent.GetAttributeValue<string>("name", 1033);
            Log.Information("{method}: Sync of children elements of element {name}: {id} started.", nameof(SynchronizeChildrenNodes), symbioParentName, symbioParent.Id );
            if (string.IsNullOrWhiteSpace(groupParentId))
                return true;
            jsonStructure.SectionStructures.TryGetValue(groupParentId, out var children);
            if (children == null || !children.Any())
                return true;
            foreach (var child in children)
            {
                try
                {
                    var (symbioElement, subGroupId) = CreateAndAddElementToProcessHouseStructure(symbioParent, jsonStructure, child, systemData, elementsToRelease, diagramElements, isBestPracticeSync);
                    // A child that couldn't be built is skipped along with its subtree, but this
                    // doesn't make the result false.
                    if (symbioElement == null)
                    {
                        continue;
                    }
                    result &= SynchronizeChildrenNodes(jsonStructure, subGroupId, symbioElement, systemData, elementsToRelease, diagramElements, isBestPracticeSync);
                }
                catch (Exception ex)
                {
                    // Failures are logged per child and make the result false, but one broken
                    // branch does not stop its siblings; a false from any level is kept.
                    result = false;
                    Log.Error("{method}: Sync of element with id: {symbioParent.Id} failed.Error message {ex.Message}. inner exception: {inner}", new object[] { nameof(SynchronizeChildrenNodes), symbioParent.Id, ex.Message, ex.InnerException?.Data });
                }
            }
            Log.Information("{method}: Sync of children elements of element {name}: {id} finished.", nameof(SynchronizeChildrenNodes), symbioParentName, symbioParent.Id);
            return result;
        }

        /// <summary>
        /// Checks the user's boolean role attribute that matches the role name. Null users and
        /// unknown role names give false.
        /// </summary>
        private bool IsInRole(Element user, string role)
        {
            if (user == null)
                return false;
            switch (role)
            {
                case "viewer":
                    return user.GetAttributeValue<bool>("roleViewer");
                case "editor":
                    return user.GetAttributeValue<bool>("roleEditor");
                case "approver":
                    return user.GetAttributeValue<bool>("roleApprover");
                case "analyzer":
                    return user.GetAttributeValue<bool>("roleAnalyzer");
                case "architect":
                    return user.GetAttributeValue<bool>("roleArchitect");
                case "administrator":
                    return user.GetAttributeValue<bool>("roleAdministrator");
                case "deactivated":
                    return user.GetAttributeValue<bool>("roleDeactivated");
            }
            return false;
        }

    }
}
