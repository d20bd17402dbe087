/*
 * Turns Symbio process elements into a SolMan JsonStructure of section nodes and parent links.
 * CreateElementJsonStructureWithRootPath walks a sub process's root path upward until it reaches
 * the process house. CreateElementJsonStructureWithRootPathForProcesses instead copies the root
 * nodes of the structure already in SolMan and rebuilds the folders, scenario and process from the
 * far end of the root path down. Both add library process step originals for the diagram's tasks
 * plus two placeholder ones, and pass the result to ISapDiagramBL for the diagram itself. SolMan
 * ids come from the customSolmanid and customSolmangroupid attributes when set, otherwise from
 * IdentityManager.GetSolManIds. Per-tenant ids and flags live in the config store, and the chosen
 * ids are written back to Symbio so later runs reuse the same nodes.
 */
#nullable enable
using Microsoft.AspNetCore.Http;
using Serilog;
using SolManConnector.SapSolManBL.CoronaBL.CoronaElementsFactory;
using SolManConnector.SapSolManBL.Exceptions;
using SolManConnector.SapSolManBL.ExportBL;
using SolManConnector.SapSolManBL.Facade;
using SolManConnector.SapSolManService.HelperServices;
using SolManConnector.SapSolManService.Model.SymbioExportStructure;
using SolManConnector.SapSolManService.SapSolManServiceWrapper;
using SolManConnector.SymbioServiceBL;
using SolManConnector.Utility;
using Symbio.Service.Core.ConfigStore;
using Symbio.Service.Core.Data;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;

namespace SolManConnector.SapSolManBL.ImportBL
{
    /// <summary>
    /// Holds no per-call state: every method works on the JsonStructure passed in, and all lasting
    /// state goes to the config store or back to Symbio. Instances can therefore be reused across
    /// calls, but the structure itself is mutated in place by almost every method.
    /// </summary>
    public class SolManImportBL : ISolManImportBL
    {
        /// <summary>
        /// Stores the injected services as they are; nothing here checks them for null, so a
        /// missing service only fails when a method first uses it.
        /// </summary>
        public SolManImportBL(ISapSolManServiceWrapper solManServiceWrapper, ISymbioRestBL symbioService,
            IConfigStore configStore, ICoronaService coronaService, ISapDiagramBL sapDiagramBL, IDocumentLinkCreator documentLinkCreatorService)
        {
            _solManServiceWrapper = solManServiceWrapper;
            _symbioService = symbioService;
            _configStore = configStore;
            _coronaService = coronaService;
            _sapDiagramBL = sapDiagramBL;

            _documentLinkCreatorService = documentLinkCreatorService;
        }

        #region Constants

        /// <summary>
        /// Name and memo of the placeholder SAP process step original built by
        /// GetDummySolManObject. The id is passed as elementGuid to
        /// CreateDefaultProcessStepOriginal, which derives a SolMan id from it only when the config
        /// store has none yet for the tenant.
        /// </summary>
        public const string DUMMY_SAP_ELEMENT_NAME = "DUMMY SYMBIO  Process Step Original";
        public const string DUMMY_SAP_ELEMENT_ID = "91cd2622-5081-4795-88f5-a64e2a1cf496";
        public const string DUMMY_SAP_ELEMENT_DESCRIPTION = "This dummy PSO is used for the tasks that do not have the best practice task attached to them but have either an SAP application service or SAP application attached.";

        /// <summary>
        /// Counterpart of the SAP placeholder for tasks with non-SAP elements. It is stored under
        /// its own config key, so the two placeholders always get separate SolMan ids.
        /// </summary>
        public const string DUMMY_NON_SAP_ELEMENT_NAME = "DUMMY SYMBIO Non SAP Process Step Original";
        public const string DUMMY_NON_SAP_ELEMENT_ID = "a0391dc4-b88b-4f19-8bd7-9d4cbf157a35";
        public const string DUMMY_NON_SAP_ELEMENT_DESCRIPTION = "This dummy PSO is used for the tasks that do not have the best practice task attached to them and have non sap element attached to them ( like application service or application). ";

        #endregion

        #region Services

        /// <summary>
        /// Read-only service references shared by all methods. _configStore is used both for
        /// per-tenant settings (tokens, urls, flags) and for persisting generated SolMan ids
        /// between runs.
        /// </summary>
        private readonly ISapSolManServiceWrapper _solManServiceWrapper;
        private readonly ICoronaService _coronaService;
        private readonly ISapDiagramBL _sapDiagramBL;
        private readonly ISymbioRestBL _symbioService;
        private readonly IConfigStore _configStore;
        private readonly IDocumentLinkCreator _documentLinkCreatorService;
        #endregion

        /// <summary>
        /// Adds one PROCSTEP node per distinct best practice found on the given tasks and links it
        /// into the library tree. A null or empty task list adds nothing, and then not even the
        /// folder group is resolved. Errors are logged and rethrown.
        /// </summary>
        public void AddLibProcessStepLibraryElements(JsonStructure jsonStructure,
            ExternalSystemDataSolMan systemData, List<Element<ElementContentProperties>> tasks, string libProcStepAchFolderGroupId = "")
        {
            Log.Verbose("AddLibProcessStepLibraryElements: Started adding Process Steps to json structure.");

            try
            {
                if (tasks?.Count > 0)
                {
                    // Callers that already know the process step architecture folder group pass it
                    // in. Otherwise HandleLibProcStepAchFolderGroup resolves it and also adds that
                    // group node to jsonStructure.
                    if (string.IsNullOrWhiteSpace(libProcStepAchFolderGroupId))
                        libProcStepAchFolderGroupId = HandleLibProcStepAchFolderGroup(jsonStructure, systemData);

                    foreach (var item in tasks)
                    {
                        // BestPracticeId becomes the SolMan node id. BestPracticeSymbioId is only
                        // used later to fetch the best practice's root path in Symbio.
                        var solmanId = item.GetAttributeValue<string>("BestPracticeId", CultureInfo.InvariantCulture.LCID);
                        var symbioId = item.GetAttributeValue<string>("BestPracticeSymbioId", CultureInfo.InvariantCulture.LCID);
                        // Tasks without a best practice are skipped. When several tasks carry the
                        // same BestPracticeId, only the first adds a node, because the later ones
                        // find it already in SectionNodes.
                        if (!string.IsNullOrWhiteSpace(solmanId) &&
                            !jsonStructure.SectionNodes.Any(x => x.SectionNodeId == solmanId))
                        {
                            // Name and description are read in locale 1033, while the ids above
                            // are read with the invariant LCID.
                            var name = item?.GetAttributeValue<string>("BestPracticeName", 1033);
                            var description = item?.GetAttributeValue<string>("BestPracticeDescription", 1033);
                            jsonStructure.ElementNameHolder.SetElementName(solmanId, name);
                            var node = new SectionNode(solmanId, "PROCSTEP");
                            node.SectionNodeAttributes.Add(new SectionNodeAttribute("TCASSIGNMENTTYPE",
                                string.Empty, "A"));
                            // The DESCRIPTION attribute carries the element name. The longer text
                            // goes to MEMO only when present, after XmlHelperService strips XML
                            // attributes and comments from it.
                            node.SectionNodeAttributes.Add(new SectionNodeAttribute("DESCRIPTION", "E", name));
                            if (!string.IsNullOrEmpty(description))
                            {
                                var strippedDescription =
                                    XmlHelperService.RemoveXmlAttributesAndComments(description);
                                node.SectionNodeAttributes.Add(new SectionNodeAttribute("MEMO", "E",
                                    strippedDescription));
                            }

                            jsonStructure.SectionNodes.Add(node);

                            // The node itself is already added at this point. If building the
                            // links fails, CreateStructureNodesWithRootPath only logs the error,
                            // so the step can stay in the structure without a parent.
                            CreateStructureNodesWithRootPath(solmanId, symbioId, libProcStepAchFolderGroupId,
                                jsonStructure, systemData);
                        }
                    }
                }
                Log.Verbose("AddLibProcessStepLibraryElements: Finished adding Process Steps to json structure.");
            }
            catch (Exception e)
            {
                Log.Error(
                    "AddLibProcessStepLibraryElements: Error adding Process Steps to json structure. Message: " +
                    e.Message);
                throw;
            }
        }
        /// <summary>
        /// Builds a fresh structure for a sub process by walking its root path upward and then
        /// following its sub process references. The same element is passed as both the starting
        /// element and the sub process element, so tasks and references are taken from it. Errors
        /// are logged with the element id and rethrown.
        /// </summary>
        public JsonStructure CreateElementJsonStructureWithRootPath(Element element, ExternalSystemDataSolMan systemData)
        {
            Log.Information($"CreateElementJsonStructureWithRootPath: Started creating element structure.");

            var jsonStructure = new JsonStructure();
            try
            {
                Log.Information(
                    $"{nameof(CreateElementJsonStructureWithRootPath)}: ElementId = '{element.Id}', ElementName = '{element.GetAttributeValue<string>("name", 1033)}'.");

                // Runs before the references step, because
                // SynchronizeSubProcessReferencesWithRootPath skips referenced sub processes whose
                // ids are already in jsonStructure.
                SynchronizeStructure(element, systemData, jsonStructure, element);
                SynchronizeSubProcessReferencesWithRootPath(jsonStructure, systemData, element);

                Log.Information(
                    $"{nameof(CreateElementJsonStructureWithRootPath)}: Finished creating element structure for element ( ElementId = '{element.Id}').");
                return jsonStructure;
            }
            catch (Exception e)
            {
                Log.Error(
                    $"{nameof(CreateElementJsonStructureWithRootPath)}: Error creating element structure for element ( ElementId = '{element.Id}'). {e.Message}");
                throw;
            }
        }

        /// <summary>
        /// Rebuilds the path from the E2E root down to one process in a new structure, reusing the
        /// root, group and process-group ids already present in SolMan. It then adds step
        /// originals, placeholders, corona elements and document links, and lets ISapDiagramBL
        /// synchronize the diagram. The legacyProcessSync flag picks between two layouts of the
        /// root path, described at each branch.
        /// </summary>
        public JsonStructure CreateElementJsonStructureWithRootPathForProcesses(Element element, ExternalSystemDataSolMan systemData)
        {
            // A missing or unparsable config value leaves legacyProcessSync false. .Result blocks
            // until the config store answers, as do all config reads in this class.
            bool.TryParse(_configStore.GetAsync("legacyProcessSync_" + systemData.SymbioTenantId).Result, out bool legacyProcessSync);

            // The current SolMan structure is read with the tenant's configured scope. It supplies
            // the E2E root id, the library folder group, the root ids and the process's existing
            // groups.
            var existingJsonStructure = _solManServiceWrapper.GetAllStructure(systemData, null, null, _configStore,
                _configStore.GetAsync("scopeId_" + systemData.SymbioTenantId).Result);

            //get e2e object id
            var e2EId = existingJsonStructure.SectionNodes.FirstOrDefault(x => x.SectionNodeObjectType == "E2EROOT")?.SectionNodeId;

            //get lib PSA folder group object id
            var libProcStepAchFolderGroupId = existingJsonStructure.SectionNodes.FirstOrDefault(x => x.SectionNodeObjectType == "LIBPROCSTEPACHFOLDERGRP")?.SectionNodeId;

            // The id is stored back on the element because, in the legacy branch, AddProcess reads
            // customSolmanid from this same element and so must use the same id that
            // SaveSolManElementIdToSymbio later writes.
            var subprocessSolmanId = element.GetAttributeValue<string>("customSolmanid") ?? IdentityManager.GetSolManIds(element.Id.ToString(), "ELEMENT");
            element.SetAttributeValue("customSolmanid", CultureInfo.InvariantCulture.LCID, subprocessSolmanId);

            //get root path element symbio objects
            var symbioElements = GetRootPathElements(element, systemData.SymbioTenantId, e2EId);

            //add root path elements to the new empty structure
            var newJsonStructure = new JsonStructure();
            // Returns the first child of the E2E root in the existing structure. That group
            // becomes the parent of the outermost folder added below.
            var procGroupId = AddRootElementsV2(newJsonStructure, existingJsonStructure, e2EId);

            // Adds both placeholder step originals to the new structure. Their ids are handed to
            // the diagram synchronization at the end.
            var dummyIds = GetDummySolManObject(newJsonStructure, systemData);

            //get tasks objects
            var tasks = new List<Element<ElementContentProperties>>();
            // Collects tasks from the process and, recursively, from the sub processes it
            // contains. A null VersionId falls back to Guid.Empty.
            GetTasks(element.VersionId ?? System.Guid.Empty, systemData, tasks);

            //add PSO's
            AddLibProcessStepLibraryElements(newJsonStructure, systemData, tasks, libProcStepAchFolderGroupId);

            Dictionary<string, string>? groupObjectTypes;

            Element? symbioPsrTarget;

            //sync diagram with its root path
            if (legacyProcessSync)
            {
                // Default diagram id derived from the element id. It is replaced below when SolMan
                // already has a diagram group for this process.
                var solmanDiagramId = IdentityManager.GetSolManIds(element.Id.ToString(), "COLLABDIA");

                //get group solmanId
                var groupSolmanId = existingJsonStructure.SectionNodes.SingleOrDefault(x => x.SectionNodeId == subprocessSolmanId)?.SectionNodeId;

                if (groupSolmanId != null)
                {
                    // When the process already exists in SolMan with a DIAGRAMGRP, the existing
                    // diagram ID under it replaces the generated one.
                    existingJsonStructure.SectionStructures.TryGetValue(groupSolmanId, out var children);
                    var diagramGroupId = existingJsonStructure.SectionNodes
                        .SingleOrDefault(x => children?.Contains(x.SectionNodeId) == true && x.SectionNodeObjectType == "DIAGRAMGRP")
                        ?.SectionNodeId;
                    // Takes the first child of the existing DIAGRAMGRP as the diagram id. An
                    // existing but empty child list would make First throw.
                    if (diagramGroupId != null && existingJsonStructure.SectionStructures.TryGetValue(diagramGroupId, out var guids))
                        solmanDiagramId = guids.First();
                }

                // Root path entries run from the nearest (index 0) to the farthest. Here every
                // index above 0 becomes a folder, added from the far end down so that each
                // returned group id parents the next level. For example, with entries [A, B, C]: C
                // goes under the E2E group, B under C's FOLDERGRP, A becomes the scenario under
                // B's group, and the element becomes the process under A's PROCGRP.
                for (int i = symbioElements.Count - 1; i > 0; i--)
                {
                    procGroupId = AddFolder(symbioElements[i], newJsonStructure, procGroupId, systemData);
                }

                // Needs at least one root path entry; an empty list makes index 0 throw
                // ArgumentOutOfRangeException.
                procGroupId = AddScenario(symbioElements[0], newJsonStructure, procGroupId, systemData);
                groupObjectTypes = AddProcess(element, newJsonStructure, existingJsonStructure, procGroupId, systemData);

                _coronaService.AddAllCoronaElements(newJsonStructure, element, systemData);
                _documentLinkCreatorService.CreateDocumentLinkForProcess(element, element, newJsonStructure, _configStore, systemData, _solManServiceWrapper);
                // Taken before the two lines below relabel element as a COLLABDIA diagram with the
                // diagram id. This keeps the process values available for
                // SaveSolManElementIdToSymbio and the diagram synchronization.
                symbioPsrTarget = CommonUtility.AttributeDeepCopy(element);

                element.SetAttributeValue("customSolmandiagramtype", CultureInfo.InvariantCulture.LCID, "COLLABDIA");
                element.SetAttributeValue("customSolmanid", CultureInfo.InvariantCulture.LCID, solmanDiagramId);
            }
            else
            {
                // In this layout index 0 is the process and index 1 the scenario, so only indices
                // above 1 are folders. The path needs at least two entries, which is the same
                // minimum ValidateProcessStructure checks on the element's RootPath.
                for (int i = symbioElements.Count - 1; i > 1; i--)
                {
                    procGroupId = AddFolder(symbioElements[i], newJsonStructure, procGroupId, systemData);
                }
                procGroupId = AddScenario(symbioElements[1], newJsonStructure, procGroupId, systemData);
                groupObjectTypes = AddProcess(symbioElements[0], newJsonStructure, existingJsonStructure, procGroupId, systemData);
                _documentLinkCreatorService.CreateDocumentLinkForProcess(element, symbioElements[0], newJsonStructure, _configStore, systemData, _solManServiceWrapper);
                symbioPsrTarget = symbioElements[0];
                // Unlike the legacy branch, corona elements of the starting element are added only
                // when it is a sub or main process.
                if (element.Type.Equals("subProcess") || element.Type.Equals("mainProcess"))
                    _coronaService.AddAllCoronaElements(newJsonStructure, element, systemData);
            }

            // Legacy mode saves through symbioPsrTarget, because element now carries the diagram
            // id and type.
            if (element.Type.Equals("subProcess") || element.Type.Equals("mainProcess"))
                SaveSolManElementIdToSymbio(legacyProcessSync ? symbioPsrTarget : element, subprocessSolmanId, systemData, newJsonStructure);

            // The dummy ids and the group map from AddProcess are passed on so the diagram
            // synchronization can place its nodes in existing groups.
            _sapDiagramBL.SynchronizeSubProcess(element, symbioPsrTarget, newJsonStructure,
                systemData, null, dummyIds, groupObjectTypes);

            return newJsonStructure;
        }

        /// <summary>
        /// Cheap pre-check before synchronization. It needs a non-null element whose RootPath holds
        /// at least two entries. It does not look at the entry types; those are checked later by
        /// the Handle* methods.
        /// </summary>
        public bool ValidateProcessStructure(Element element)
        {
            // do some validation and return if valid or not
            Log.Information("ValidateProcessStructure: Started initial validation.");

            if (element == null)
                return false;
            if (element.RootPath == null)
                return false;
            if (element.RootPath.Count < 2)
                return false;

            Log.Information("ValidateProcessStructure: Finished initial validation. Success!");

            return true;
        }

        /// <summary>
        /// Adds a FOLDER node and its FOLDERGRP child under parentId, and returns the group id so
        /// the next level down can be attached to it. Ids come from customSolmanid and
        /// customSolmangroupid, or are derived from the element id with the ELEMENT and GROUP
        /// labels.
        /// </summary>
        private string AddFolder(Element folderElement, JsonStructure newJsonStructure,
            string parentId, ExternalSystemDataSolMan systemData)
        {

            var solmanId = folderElement.GetAttributeValue<string>("customSolmanid");
            var elementsGroupId = folderElement.GetAttributeValue<string>("customSolmangroupid");
            if (string.IsNullOrWhiteSpace(solmanId))
                solmanId = IdentityManager.GetSolManIds(folderElement.Id.ToString(), "ELEMENT");
            if (string.IsNullOrWhiteSpace(elementsGroupId))
                elementsGroupId = IdentityManager.GetSolManIds(folderElement.Id.ToString(), "GROUP");
            var element =
                newJsonStructure.SectionNodes.FirstOrDefault<SectionNode>(x => x.SectionNodeId == solmanId);
            // The name is set from the folder element unless a node with this id already exists as
            // the E2E root. In that case the name given by AddRootElementsV2 is kept.
            if (element == null) { 
                newJsonStructure.ElementNameHolder.SetElementName(solmanId, folderElement, "");
               
            }
            else
            {
                if (element.SectionNodeObjectType != "E2EROOT") { 
                    newJsonStructure.ElementNameHolder.SetElementName(solmanId, folderElement, "");
                }
            } 
            var main = new SectionNode
            {
                SectionNodeId = solmanId,
                SectionNodeObjectType = "FOLDER"
            };
            var description = folderElement.GetAttributeValue<string>("description", 1033);
            var name = folderElement.GetAttributeValue<string>("name", 1033);
            main.SectionNodeAttributes.Add(new SectionNodeAttribute("DESCRIPTION", "E", name));
            if (!string.IsNullOrWhiteSpace(description))
            {
                var strippedDescription = XmlHelperService.RemoveXmlAttributesAndComments(description);
                main.SectionNodeAttributes.Add(new SectionNodeAttribute("MEMO", "E", strippedDescription));
            }

            // Every generated node type in this class gets the same TCASSIGNMENTTYPE attribute
            // with value "A".
            main.SectionNodeAttributes.Add(new SectionNodeAttribute("TCASSIGNMENTTYPE", string.Empty, "A"));
            CommonUtility.AddResponsibleUser(main, folderElement, systemData, _symbioService);

            newJsonStructure.SectionNodes.Add(main);
            newJsonStructure.ElementNameHolder.SetElementName(elementsGroupId, folderElement, "Folders");
            newJsonStructure.SectionNodes.Add(new SectionNode(elementsGroupId, "FOLDERGRP"));
            // Corona elements are added once per folder, the same way as for scenarios and
            // processes.
            _coronaService.AddAllCoronaElements(newJsonStructure, folderElement, systemData);

            // SetNodeStructure takes the child first and the parent second. The result is the
            // chain parent group → folder → folder group.
            newJsonStructure.SetNodeStructure(solmanId, parentId);
            newJsonStructure.SetNodeStructure(elementsGroupId, solmanId);
            return elementsGroupId;

        }

        /// <summary>
        /// Adds the library branch LIBPROCSTEPROOT → LIBROOTGRP → LIBROOT and hangs LIBROOT under
        /// the tenant's ROOTGRP, with all ids taken from the config store. Nothing is added when
        /// the process step root id is already present, so repeated calls on one structure do not
        /// duplicate the branch.
        /// </summary>
        private void AddLibRootElements(JsonStructure jsonStructure, string tenantId)
        {
            Log.Verbose("AddLibRootElements: Started adding lib root elements to json structure.");

            var libProcStepRootId = _configStore.GetAsync("LIBPROCSTEPROOT_" + tenantId).Result;
            if (!jsonStructure.SectionNodes.Any(x => x.SectionNodeId.Equals(libProcStepRootId)))
            {
                jsonStructure.ElementNameHolder.SetElementName(libProcStepRootId, "Process Step Library");
                jsonStructure.SectionNodes.Add(new SectionNode(libProcStepRootId, "LIBPROCSTEPROOT"));

                var libRootGrpId = _configStore.GetAsync("LIBROOTGRP_" + tenantId).Result;
                jsonStructure.ElementNameHolder.SetElementName(libRootGrpId, "Libraries");
                jsonStructure.SectionNodes.Add(new SectionNode(libRootGrpId, "LIBROOTGRP"));

                var libRootId = _configStore.GetAsync("LIBROOT_" + tenantId).Result;
                jsonStructure.ElementNameHolder.SetElementName(libRootId, "Libraries");
                jsonStructure.SectionNodes.Add(new SectionNode(libRootId, "LIBROOT"));

                jsonStructure.SetNodeStructure(libProcStepRootId, libRootGrpId);
                jsonStructure.SetNodeStructure(libRootGrpId, libRootId);

                var rootGrpId = _configStore.GetAsync("ROOTGRP_" + tenantId).Result;
                jsonStructure.SetNodeStructure(libRootId, rootGrpId);
            }

            Log.Verbose("AddLibRootElements: Finished adding lib root elements to json structure.");
        }
        /// <summary>
        /// Adds the PROC node with its DIAGRAMGRP under parentGroupId. It then copies the process's
        /// other existing groups from the SolMan structure into the new one and returns a map from
        /// group object type to group id. The map is empty when the process is not yet in SolMan or
        /// has no groups.
        /// </summary>
        private Dictionary<string, string> AddProcess(Element processElement, JsonStructure newJsonStructure,
            JsonStructure jsonStructure, string parentGroupId, ExternalSystemDataSolMan systemData)
        {
            // Unlike folders and scenarios, the group id is derived with the DIAGRAMGRP label,
            // because the group under a process holds diagrams.
            var solmanProcessId = processElement.GetAttributeValue<string>("customSolmanid");
            var solmanDiagramId = processElement.GetAttributeValue<string>("customSolmangroupid");
            if (string.IsNullOrWhiteSpace(solmanProcessId))
                solmanProcessId = IdentityManager.GetSolManIds(processElement.Id.ToString(), "ELEMENT");
            if (string.IsNullOrWhiteSpace(solmanDiagramId))
                solmanDiagramId = IdentityManager.GetSolManIds(processElement.Id.ToString(), "DIAGRAMGRP");

            newJsonStructure.ElementNameHolder.SetElementName(solmanProcessId, processElement, "");
            var main = new SectionNode
            {
                SectionNodeId = solmanProcessId,
                SectionNodeObjectType = "PROC"
            };

            var name = processElement.GetAttributeValue<string>("name", 1033);
            var description = processElement.GetAttributeValue<string>("description", 1033);
            main.SectionNodeAttributes.Add(new SectionNodeAttribute("DESCRIPTION", "E", name));
            if (!string.IsNullOrWhiteSpace(description))
            {
                var strippedDescription = XmlHelperService.RemoveXmlAttributesAndComments(description);
                main.SectionNodeAttributes.Add(new SectionNodeAttribute("MEMO", "E", strippedDescription));
            }

            main.SectionNodeAttributes.Add(new SectionNodeAttribute("TCASSIGNMENTTYPE", string.Empty, "A"));
            CommonUtility.AddResponsibleUser(main, processElement, systemData, _symbioService);

            newJsonStructure.SectionNodes.Add(main);
            newJsonStructure.ElementNameHolder.SetElementName(solmanDiagramId, processElement, "Diagrams");
            newJsonStructure.SectionNodes.Add(new SectionNode(solmanDiagramId, "DIAGRAMGRP"));
            _coronaService.AddAllCoronaElements(newJsonStructure, processElement, systemData);

            newJsonStructure.SetNodeStructure(solmanProcessId, parentGroupId);
            newJsonStructure.SetNodeStructure(solmanDiagramId, solmanProcessId);

            //attach process phases to the structure
            var processElementNode =
                jsonStructure.SectionNodes.FirstOrDefault<SectionNode>(x => x.SectionNodeId == solmanProcessId);

            // Maps each existing group's object type to the ID of its first group of that type; a
            // process can hold two, e.g. the document group a sync added beside SolMan's own.
            Dictionary<string, string> groupObjectTypes = new Dictionary<string, string>();
            if (processElementNode == null)
                return groupObjectTypes;

            // Children of the process node in the existing SolMan structure are its group nodes.
            jsonStructure.SectionStructures.TryGetValue(processElementNode.SectionNodeId, out var groups);

            if (groups == null)
                return groupObjectTypes;

            foreach (var groupId in groups)
            {
                var groupElement =
                    jsonStructure.SectionNodes.FirstOrDefault<SectionNode>(x => x.SectionNodeId == groupId);

                if (groupElement == null)
                    continue;

                // TryAdd keeps the first group of each type. DIAGRAMGRP is still recorded here
                // even though it is not copied.
                groupObjectTypes.TryAdd(groupElement.SectionNodeObjectType, groupElement.SectionNodeId);

                // The diagram group was already added above with its own id, so the existing one
                // is not copied a second time.
                if (groupElement.SectionNodeObjectType == "DIAGRAMGRP")
                    continue;

                // The existing SectionNode object itself is added to the new structure, not a new
                // node.
                newJsonStructure.SectionNodes.Add(groupElement);
                newJsonStructure.SetNodeStructure(groupElement.SectionNodeId, solmanProcessId);
            }
            return groupObjectTypes;
        }

        /// <summary>
        /// Adds E2EROOT → ROOTGRP → ROOT from config-store ids when the E2E root is not yet
        /// present. Unlike the V2 variant, it always attaches folderGroupId, the last group built
        /// by the upward walk, under the E2E root.
        /// </summary>
        private void AddRootElements(JsonStructure jsonStructure, string folderGroupId, string tenantId)
        {
            Log.Verbose("AddLibRootElements: Started adding root elements to json structure.");

            var e2eRootId = _configStore.GetAsync("E2EROOT_" + tenantId).Result;

            if (!jsonStructure.SectionNodes.Any(x => x.SectionNodeId.Equals(e2eRootId)))
            {
                jsonStructure.ElementNameHolder.SetElementName(e2eRootId, "Business Processes");
                jsonStructure.SectionNodes.Add(new SectionNode(e2eRootId, "E2EROOT"));

                var rootGrpId = _configStore.GetAsync("ROOTGRP_" + tenantId).Result;
                jsonStructure.ElementNameHolder.SetElementName(rootGrpId, "Solution");
                jsonStructure.SectionNodes.Add(new SectionNode(rootGrpId, "ROOTGRP"));

                var rootId = _configStore.GetAsync("ROOT_" + tenantId).Result;
                jsonStructure.ElementNameHolder.SetElementName(rootId, "Solution");
                jsonStructure.SectionNodes.Add(new SectionNode(rootId, "ROOT"));

                jsonStructure.SetNodeStructure(e2eRootId, rootGrpId);
                jsonStructure.SetNodeStructure(rootGrpId, rootId);
            }

            jsonStructure.SetNodeStructure(folderGroupId, e2eRootId);

            Log.Verbose("AddLibRootElements: Finished adding root elements to json structure.");
        }

        /// <summary>
        /// Mirrors AddRootElements, but takes the ROOTGRP and ROOT ids from the existing SolMan
        /// structure instead of the config store. It returns the first child group of the E2E root,
        /// which becomes the parent of the outermost folder.
        /// </summary>
        private string AddRootElementsV2(JsonStructure newJsonStructure, JsonStructure jsonStructure, string e2eRootId)
        {
            Log.Verbose("AddLibRootElements: Started adding root elements to json structure.");

            if (!newJsonStructure.SectionNodes.Any(x => x.SectionNodeId.Equals(e2eRootId)))
            {
                newJsonStructure.ElementNameHolder.SetElementName(e2eRootId, "Business Processes");
                newJsonStructure.SectionNodes.Add(new SectionNode(e2eRootId, "E2EROOT"));

                var rootGrpId = jsonStructure.SectionNodes.FirstOrDefault(x => x.SectionNodeObjectType == "ROOTGRP")?
                    .SectionNodeId;


                newJsonStructure.ElementNameHolder.SetElementName(rootGrpId, "Solution");
                newJsonStructure.SectionNodes.Add(new SectionNode(rootGrpId, "ROOTGRP"));

                var rootId = jsonStructure.SectionNodes.FirstOrDefault(x => x.SectionNodeObjectType == "ROOT")?
                    .SectionNodeId;
                newJsonStructure.ElementNameHolder.SetElementName(rootId, "Solution");
                newJsonStructure.SectionNodes.Add(new SectionNode(rootId, "ROOT"));

                newJsonStructure.SetNodeStructure(e2eRootId, rootGrpId);
                newJsonStructure.SetNodeStructure(rootGrpId, rootId);
            }

            // Checked on the existing structure even when the nodes were already in the new one. A
            // SolMan tree whose E2E root has no group stops the whole sync with a
            // BusinessLogicException.
            if (!jsonStructure.SectionStructures.TryGetValue(e2eRootId, out var groups))
            {
                Log.Error(
                    "AddLibRootElements: Error adding root elements to json structure. E2E Root does not contain group node.");
                throw new BusinessLogicException("E2E Root does not contain group node.");
            }

            Log.Verbose("AddLibRootElements: Finished adding root elements to json structure.");
            return groups.First();
        }

        /// <summary>
        /// Same pattern as AddFolder, but the node is a SCN and its group a PROCGRP. The returned
        /// PROCGRP id is where AddProcess attaches the process.
        /// </summary>
        private string AddScenario(Element scenarioElement, JsonStructure newJsonStructure,
            string parentId, ExternalSystemDataSolMan systemData)
        {
            var solmanId = scenarioElement.GetAttributeValue<string>("customSolmanid");
            var elementsGroupId = scenarioElement.GetAttributeValue<string>("customSolmangroupid");
            if (string.IsNullOrWhiteSpace(solmanId))
                solmanId = IdentityManager.GetSolManIds(scenarioElement.Id.ToString(), "ELEMENT");
            if (string.IsNullOrWhiteSpace(elementsGroupId))
                elementsGroupId = IdentityManager.GetSolManIds(scenarioElement.Id.ToString(), "GROUP");
            newJsonStructure.ElementNameHolder.SetElementName(solmanId, scenarioElement, "");
            var main = new SectionNode
            {
                SectionNodeId = solmanId,
                SectionNodeObjectType = "SCN"
            };
            var description = scenarioElement.GetAttributeValue<string>("description", 1033);
            var name = scenarioElement.GetAttributeValue<string>("name", 1033);
            main.SectionNodeAttributes.Add(new SectionNodeAttribute("DESCRIPTION", "E", name));
            if (!string.IsNullOrWhiteSpace(description))
            {
                var strippedDescription = XmlHelperService.RemoveXmlAttributesAndComments(description);
                main.SectionNodeAttributes.Add(new SectionNodeAttribute("MEMO", "E", strippedDescription));
            }

            main.SectionNodeAttributes.Add(new SectionNodeAttribute("TCASSIGNMENTTYPE", string.Empty, "A"));
            CommonUtility.AddResponsibleUser(main, scenarioElement, systemData, _symbioService);

            newJsonStructure.SectionNodes.Add(main);
            newJsonStructure.ElementNameHolder.SetElementName(elementsGroupId, scenarioElement, "Processes");
            newJsonStructure.SectionNodes.Add(new SectionNode(elementsGroupId, "PROCGRP"));
            _coronaService.AddAllCoronaElements(newJsonStructure, scenarioElement, systemData);

            newJsonStructure.SetNodeStructure(solmanId, parentId);
            newJsonStructure.SetNodeStructure(elementsGroupId, solmanId);
            return elementsGroupId;
        }

        /// <summary>
        /// Ensures a placeholder PROCSTEP exists under solManParentId and returns its id. The id is
        /// read from the config store under configStoreNameForElement plus the tenant id. When the
        /// id is known and the node is already in the structure, it is returned unchanged. When it
        /// is known but the node is missing, the node is added again with that same id.
        /// </summary>
        private string CreateDefaultProcessStepOriginal(JsonStructure jsonStructure, string solManParentId, string configStoreNameForElement,
            string elementName, string elementDescription, string elementGuid, ExternalSystemDataSolMan systemData)
        {

            var defaultSolManProcessStepOriginalGuid = _configStore.GetAsync(configStoreNameForElement + "_" + systemData.SymbioTenantId).Result;
            if (!string.IsNullOrEmpty(defaultSolManProcessStepOriginalGuid) && jsonStructure.SectionNodes.Any(x => x.SectionNodeId.Equals(defaultSolManProcessStepOriginalGuid)))
            {
                return defaultSolManProcessStepOriginalGuid;
            }

            // A new id is derived only when the config store has none, and it is stored right away
            // so every later run and tenant call reuses it.
            if (string.IsNullOrEmpty(defaultSolManProcessStepOriginalGuid))
            {
                defaultSolManProcessStepOriginalGuid = IdentityManager.GetSolManIds(Convert.ToString(elementGuid), 
                    "GUID");
                _configStore.AddOrUpdateAsync(configStoreNameForElement + "_" + systemData.SymbioTenantId, defaultSolManProcessStepOriginalGuid);
            }

            jsonStructure.ElementNameHolder.SetElementName(defaultSolManProcessStepOriginalGuid, elementName);
            var node = new SectionNode(defaultSolManProcessStepOriginalGuid, "PROCSTEP");
            node.SectionNodeAttributes.Add(new SectionNodeAttribute("TCASSIGNMENTTYPE", string.Empty, "A"));
            node.SectionNodeAttributes.Add(new SectionNodeAttribute("DESCRIPTION","E", elementName));

            // Unlike the best practice steps, MEMO is always added here, because the placeholder
            // descriptions are constants.
            var dummyElementDescription = XmlHelperService.RemoveXmlAttributesAndComments(elementDescription);
            node.SectionNodeAttributes.Add(new SectionNodeAttribute("MEMO", "E", dummyElementDescription));

            jsonStructure.SectionNodes.Add(node);
            jsonStructure.SetNodeStructure(defaultSolManProcessStepOriginalGuid, solManParentId);

            return defaultSolManProcessStepOriginalGuid;
        }

        /// <summary>
        /// Links a best practice step node to the library tree by walking the best practice's root
        /// path in Symbio. Each category climbed adds step → category group → category. The walk
        /// stops once an architecture entry is reached, where the current node is hung under
        /// libProcStepAchFolderGroupId. The last entry of the path is never visited, and every
        /// exception is logged and swallowed.
        /// </summary>
        private void CreateStructureNodesWithRootPath(string solmanId, string symbioId, string libProcStepAchFolderGroupId,
            JsonStructure jsonStructure, ExternalSystemDataSolMan systemData)
        {
            Log.Verbose("CreateStructureNodesWithRootPath: Started adding structure nodes for process step (ID: " + solmanId + ", SymbioID: " + symbioId + ") to json structure.");
            try
            {
                var bpRootPath = _symbioService.GetRootPath(symbioId, systemData.SymbioApiUrl, systemData.SymbioToken, "bestPracticeTasks", "tree");
                // An empty root path leaves the step node in the structure without a parent.
                if (bpRootPath == null || bpRootPath.Elements == null || bpRootPath.Elements.Count == 0)
                {
                    Log.Error("CreateStructureNodesWithRootPath: Error adding structure nodes for process step (ID: " + solmanId + ", SymbioID: " + symbioId + ") to json structure. Root path is null or empty.");
                    return;
                }

                // Trace for a path [step, C1 (category), A (architecture), top]. Index 0 is
                // neither type and is skipped. Index 1 links the step under C1's customGroupid and
                // that group under C1, then moves solmanId to C1. Index 2 links C1 under the
                // folder group and returns. The top entry is never visited.
                for (int i = 0; i < bpRootPath.Elements.Count - 1; i++)
                {

                    // Each entry is fetched in detail to read its id and customGroupid attributes,
                    // which the root path entries themselves do not provide here.
                    var element = _symbioService.GetElement(bpRootPath.Elements[i].Id.ToString(), "bestPracticeTasks", "Detail",
                        systemData.SymbioApiUrl, systemData.SymbioToken);

                    var elementId = element.GetAttributeValue<string>("id", CultureInfo.InvariantCulture.LCID);

                    if (bpRootPath.Elements[i].Type == "bestPracticeTaskCategory")
                    {
                        var groupId = element.GetAttributeValue<string>("customGroupid", CultureInfo.InvariantCulture.LCID);
                        jsonStructure.SetNodeStructure(solmanId, groupId);
                        jsonStructure.SetNodeStructure(groupId, elementId);

                        // From here on the category becomes the child to be linked at the next
                        // level.
                        solmanId = elementId;
                    }
                    else if (bpRootPath.Elements[i].Type == "bestPracticeTaskArchitecture")
                    {
                        jsonStructure.SetNodeStructure(solmanId, libProcStepAchFolderGroupId);
                        Log.Verbose("CreateStructureNodesWithRootPath: Finished adding structure nodes for process step (ID: " + solmanId + ", SymbioID: " + symbioId + ") to json structure.");
                        return;
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error("CreateStructureNodesWithRootPath: Error adding structure nodes for process step (ID: " + solmanId + ", SymbioID: " + symbioId + ") to json structure. Message: "
                    + e.Message + ".");
            }
        }

        /// <summary>
        /// Resolves the library folder group and makes sure both placeholder step originals exist
        /// under it in jsonStructure. On repeated calls against the same structure, the existing
        /// nodes are found and their ids returned without adding anything.
        /// </summary>
        private DummySolManIds GetDummySolManObject(JsonStructure jsonStructure, ExternalSystemDataSolMan systemData)
        {
            var libProcStepAchFolderGroupId = HandleLibProcStepAchFolderGroup(jsonStructure, systemData);

            var defaultSolManProcessStepOriginalGuid = CreateDefaultProcessStepOriginal(jsonStructure, libProcStepAchFolderGroupId, "DEFAULT_PROCESS_STEP_ORIGINAL", 
                DUMMY_SAP_ELEMENT_NAME, DUMMY_SAP_ELEMENT_DESCRIPTION, DUMMY_SAP_ELEMENT_ID, systemData);
            var defaultNonSapSolManProcessStepOriginalGuid = CreateDefaultProcessStepOriginal(jsonStructure, libProcStepAchFolderGroupId, "DEFAULT_NON_SAP_PROCESS_STEP_ORIGINAL", 
                DUMMY_NON_SAP_ELEMENT_NAME, DUMMY_NON_SAP_ELEMENT_DESCRIPTION, DUMMY_NON_SAP_ELEMENT_ID, systemData);

            return new DummySolManIds {DummySAPSolmanId = defaultSolManProcessStepOriginalGuid, DummyNonSAPSolmanId = defaultNonSapSolManProcessStepOriginalGuid};
        }

        /// <summary>
        /// Fetches the root path entries one by one from Symbio, nearest first. It stops at the
        /// process house, or at the first entry whose SolMan id equals the E2E root id, so the E2E
        /// root itself is never rebuilt as a folder.
        /// </summary>
        private List<Element> GetRootPathElements(Element element, string symbioTenantId, string? e2eRootId)
        {
            var symbioElements = new List<Element>();

            foreach (var rootPathElement in element.RootPath)
            {
                if (rootPathElement.Type == "processHouse") break;
                var symbioElement = GetSymbioElement(rootPathElement, symbioTenantId);

                if (symbioElement.GetAttributeValue<string>("customSolmanid") == e2eRootId)
                    break;

                symbioElements.Add(symbioElement);
            }

            return symbioElements;
        }

        /// <summary>
        /// Splits the sub process shapes in the diagram content into two sets. Child holds shapes
        /// whose ids are not among the element's tree children, meaning sub processes defined
        /// elsewhere and only referenced. Parent holds shapes that are real tree children. Null
        /// collections are replaced with empty lists first, so both sets can be empty but never
        /// null. The Where queries run only when the caller enumerates them.
        /// </summary>
        private (IEnumerable<Element<ElementContentProperties>> Child, IEnumerable<Element<ElementContentProperties>> Parent)
            GetSubProcessReferences(Guid subProcessid, ExternalSystemDataSolMan systemData)
        {
            var subProcess = _symbioService.GetContent(Convert.ToString(subProcessid), systemData.SymbioApiUrl, systemData.SymbioToken);
            var subProcessChildren = _symbioService.GetChildren(Convert.ToString(subProcessid), systemData.SymbioApiUrl, systemData.SymbioToken);

            if (subProcess.Elements == null)
                subProcess.Elements = new List<Element<ElementContentProperties>>();
            if (subProcessChildren.Elements == null)
                subProcessChildren.Elements = new List<Element>();

            var childSubProcesses = subProcess.Elements.Where(x => x.Type.Equals("subProcess")
                                                              && !subProcessChildren.Elements.Any(y => y.Id.Equals(x.Id)));
            var parentSubProcesses = subProcess.Elements.Where(x => x.Type.Equals("subProcess")
                                                              && subProcessChildren.Elements.Any(y => y.Id.Equals(x.Id)));

            return (childSubProcesses, parentSubProcesses);
        }

        /// <summary>
        /// Loads the detailed Symbio process element, preferring the version id over the id. Token
        /// and url come from the config store for the tenant, not from ExternalSystemDataSolMan.
        /// Errors are logged and rethrown.
        /// </summary>
        private Element GetSymbioElement(Element element, string tenantId)
        {
            Log.Verbose(
                $"{nameof(GetSymbioElement)}: Started getting Symbio element ( ElementId = '{element.Id}').");
            try
            {
                var symbioElementId = System.Convert.ToString(element.VersionId ?? element.Id);
                var symbioToken = _configStore.GetAsync("token_" + tenantId).Result;
                var symbioUrl = _configStore.GetAsync("symbioUrl_" + tenantId).Result;
                var symbioElement =
                    _symbioService.GetElement(symbioElementId, "Processes", "Detail", symbioUrl, symbioToken);
                Log.Verbose(
                    $"{nameof(GetSymbioElement)}: Finished getting Symbio element ( ElementId = '{element.Id}').");
                return symbioElement;
            }
            catch (Exception e)
            {
                Log.Error(
                    $"{nameof(GetSymbioElement)}: Error getting Symbio element ( ElementId = '{element.Id}'). {e.Message}");
                throw;
            }
        }

        /// <summary>
        /// Appends every task shape in the process content to tasks, then recurses into sub process
        /// shapes that are also tree children. Referenced sub processes defined elsewhere are
        /// therefore not searched. A null content list simply adds nothing.
        /// </summary>
        private void GetTasks(Guid subProcessid, ExternalSystemDataSolMan systemData, List<Element<ElementContentProperties>> tasks)
        {
            var subProcess = _symbioService.GetContent(Convert.ToString(subProcessid), systemData.SymbioApiUrl, systemData.SymbioToken);
            var subProcessChildren = _symbioService.GetChildren(Convert.ToString(subProcessid), systemData.SymbioApiUrl, systemData.SymbioToken);

            var subProcessTasks = subProcess.Elements?.Where(x => x.Type.Equals("task"));
            if (subProcessTasks != null)
                tasks.AddRange(subProcessTasks);

            var subProcessesWithChild = subProcess.Elements?.Where(x => x.Type.Equals("subProcess"));
            if (subProcessesWithChild != null)
                foreach (var subProcessShape in subProcessesWithChild)
                {
                    if (subProcessChildren.Elements != null && subProcessChildren.Elements.Any(x => x.Id.Equals(subProcessShape.Id)))
                        GetTasks(subProcessShape.Id ?? System.Guid.Empty, systemData, tasks);
                }
        }

        /// <summary>
        /// Finds or creates the process step architecture folder group id and always returns it.
        /// The id is persisted in the config store, and the node is added under LIBPROCSTEPROOT in
        /// jsonStructure unless it is already there.
        /// </summary>
        private string HandleLibProcStepAchFolderGroup(JsonStructure jsonStructure, 
            ExternalSystemDataSolMan systemData)
        {
            var libProcStepRootId = _configStore.GetAsync("LIBPROCSTEPROOT_" + systemData.SymbioTenantId).Result;
            var libProcStepAchFolderGroupId =
                _configStore.GetAsync("LIBPROCSTEPACHFOLDERGRP_" + systemData.SymbioTenantId).Result;

            // Fast path: the group is already in this structure, so nothing is added again.
            if (!string.IsNullOrEmpty(libProcStepAchFolderGroupId) &&
                jsonStructure.SectionNodes.Any(x => x.SectionNodeId.Equals(libProcStepAchFolderGroupId)))
            {
                return libProcStepAchFolderGroupId;
            }

            // Only with no stored id is SolMan asked. Its full structure is read with the stored
            // CSRF token and cookies in the SAP_DEFAULT_SCOPE, and the first
            // LIBPROCSTEPACHFOLDERGRP found among the step root's children is taken.
            if (string.IsNullOrWhiteSpace(libProcStepAchFolderGroupId))
            {
                var xCsrfVal = _configStore.GetAsync("X-CSRF-Token_" + systemData.SymbioTenantId).Result;
                var cookies = _configStore.GetAsync("Cookies_" + systemData.SymbioTenantId).Result;

                var structureWrapper = _solManServiceWrapper.GetAllStructure(systemData, xCsrfVal, cookies, _configStore, "SAP_DEFAULT_SCOPE");

                var nodes = structureWrapper.SectionNodes.Where(x => x.SectionNodeObjectType.Equals("LIBPROCSTEPACHFOLDERGRP"));
                foreach (var group in nodes)
                {
                    if (structureWrapper.SectionStructures.Any(x =>
                        x.Key == libProcStepRootId && x.Value.Any(y => y.Contains(group.SectionNodeId))))
                    {
                        libProcStepAchFolderGroupId = group.SectionNodeId;
                        break;
                    }
                }
            }

            // Falls back to an id derived from fixed labels when SolMan has no such group, so
            // every tenant without one derives the same id.
            if (string.IsNullOrWhiteSpace(libProcStepAchFolderGroupId))
                libProcStepAchFolderGroupId =
                    IdentityManager.GetSolManIds("LIBPROCSTEPACHFOLDERGRP", "ROOT");

            // Stored again even when it came from the config store, and the node is added every
            // time the fast path above is missed.
            _configStore.AddOrUpdateAsync("LIBPROCSTEPACHFOLDERGRP_" + systemData.SymbioTenantId,
                libProcStepAchFolderGroupId);

            jsonStructure.ElementNameHolder.SetElementName(libProcStepAchFolderGroupId, "Process Steps Folder");
            jsonStructure.SectionNodes.Add(new SectionNode(libProcStepAchFolderGroupId, "LIBPROCSTEPACHFOLDERGRP"));
            jsonStructure.SetNodeStructure(libProcStepAchFolderGroupId, libProcStepRootId);
            return libProcStepAchFolderGroupId;
        }
        /// <summary>
        /// For a main process with at least two children, it fetches the tree and throws a
        /// BusinessLogicException when both main processes and sub processes appear among them. Any
        /// other element type passes without a Symbio call.
        /// </summary>
        private void HandleMainAndSubprocessAsRelatives(Element selectedElement, ExternalSystemDataSolMan systemData)
        {
            Log.Verbose("HandleMainAndSubprocessAsRelatives: Started validation if subprocess and main process are relatives.");
            if (selectedElement.Type == "mainProcess")
            {
                var selectedElementWithChildren = _symbioService.GetElement(Convert.ToString(selectedElement.Id),
                    "Processes", "tree", systemData.SymbioApiUrl, systemData.SymbioToken);
                if (selectedElementWithChildren.Children.Count <= 1)
                    return;
                var isParentMainProcess = false;
                var isParentSubProcess = false;
                foreach (var child in selectedElementWithChildren.Children)
                {
                    switch (child.Type)
                    {
                        case "mainProcess":
                            isParentMainProcess = true;
                            break;
                        case "subProcess":
                            isParentSubProcess = true;
                            break;
                    }
                }

                if (isParentMainProcess && isParentSubProcess)
                {
                    Log.Error("HandleMainAndSubprocessAsRelatives: Error! Validation failed! Main process cannot have main and sub processes as its children.");
                    throw new BusinessLogicException("Validation fails! Main process cannot have main and sub processes as its children.");
                }
            }

            Log.Verbose("HandleMainAndSubprocessAsRelatives: Finished validation if subprocess and main process are relatives.");
        }

        private void HandleMultipleMainProcesses(Element selectedElement, int counter)
        {
            Log.Verbose("HandleMultipleMainProcesses: Started method to convert main processes to categories.");
            // rootPathCounter is incremented before this call, so the first fetched root path
            // entry has counter 1 and keeps its type. Any main process found further up is turned
            // into a subCategory, which ResolveElementObjectType maps to a FOLDER.
            if (selectedElement.Type == "mainProcess" && counter > 1) //counter is handled because root path starts from
                // bottom being a process with last element being a process house and first a sub process. First and last are always processes and should not be affected
            {
                Log.Information(
                    $"Main process Name = ' {selectedElement.GetAttributeValue<string>("name", 1033)} ' converted to category.");
                selectedElement.Type = "subCategory";
            }
            Log.Verbose("HandleMultipleMainProcesses: Finished method to convert main processes to categories.");
        }

        /// <summary>
        /// Rejects a root path that holds a sub process anywhere. A sub process can only be
        /// synchronized as the start element, never as an ancestor.
        /// </summary>
        private void HandleNestedSubProcess(List<Element> rootPath)
        {
            Log.Verbose("HandleNestedSubProcess: Started validation if subprocess is nested.");
            if (rootPath.Any(x => x.Type.Equals("subProcess")))
            {
                var message = "HandleNestedSubProcess: Validation failed! Sub process is nested and cannot be synchronized without the root sub process.";
                Log.Error(message);
                throw new BusinessLogicException(message);
            }
            Log.Verbose("HandleNestedSubProcess: Finished validation if subprocess is nested. Validation successful.");
        }

        /// <summary>
        /// Checks only the nearest parent: a sub process may not sit directly under a category. An
        /// empty root path throws an index exception here instead.
        /// </summary>
        private void HandleSubProcessAsCategoryChild(List<Element> rootPath)
        {
            Log.Verbose("HandleSubProcessAsCategoryChild: Started validation if subprocess is a child of a category.");
            if (rootPath[0].Type.Equals("subCategory"))
            {
                var message = "HandleSubProcessAsCategoryChild: Validation failed! Category cannot have sub processes as children.";
                Log.Error(message);
                throw new BusinessLogicException(message);
            }
            Log.Verbose("HandleSubProcessAsCategoryChild:: Finished validation if subprocess is a child of a category. Validation successful.");
        }

        /// <summary>
        /// Keeps the customSolmantaskspsrs attribute, a list of "creationId,solmanId;" pairs, in
        /// step with the sub process's current tasks. On the first run it is only filled in. On
        /// later runs the pairs for tasks that no longer exist become deletion nodes. The result is
        /// written onto elementWithid, the element that is sent back to Symbio. Failures are only
        /// logged as warnings so the save can continue.
        /// </summary>
        private void ManageProcessStepReferencesForSubprocess(Element? element, ElementCollection<Element<ElementContentProperties>>? content, JsonStructure jsonStructure, Element elementWithid)
        {
            try
            {
                Log.Verbose("{methodName}: Started managing PSR nodes for element {elementId}.",
                    nameof(ManageProcessStepReferencesForSubprocess), element.Id);

                var taskBestPracticesRelationListAttribute = element.GetAttributeValue<string>("customSolmantaskspsrs", CultureInfo.InvariantCulture.LCID);
                var subProcessTasks = content?.Elements?.Where(x => x.Type.Equals("task"));
                // Content without an element list leaves the attribute untouched. An empty list
                // still reaches the branches below.
                if (subProcessTasks == null)
                    return;
                if (string.IsNullOrWhiteSpace(taskBestPracticesRelationListAttribute))
                {
                    PopulateTaskBestPracticeTaskRelationsList(elementWithid, subProcessTasks);
                }
                else
                {
                    UpdatePsrNodesAndMarkForDeletion(jsonStructure, elementWithid,
                        taskBestPracticesRelationListAttribute, subProcessTasks);
                }

                Log.Verbose("{methodName}: Finished managing PSR nodes for element {elementId}.",
                    nameof(ManageProcessStepReferencesForSubprocess), element.Id);
            }
            catch (Exception e)
            {
                Log.Warning(
                    "{methodName}: Error occurred trying to mark an PSR node for deletion. Element Id: {elementId}",
                    nameof(ManageProcessStepReferencesForSubprocess), element?.Id);
                Log.Warning("{methodName}: Error message: {msg}", nameof(ManageProcessStepReferencesForSubprocess), e.Message);
            }
        }

        /// <summary>
        /// Builds the pair list from scratch. For tasks c1 and c2 with SolMan ids s1 and s2, it
        /// gives "c1,s1;c2,s2;". A task without customSolmanid gets an id derived from its creation
        /// id, and the attribute is not set when there are no tasks.
        /// </summary>
        private static void PopulateTaskBestPracticeTaskRelationsList(Element elementWithid, IEnumerable<Element<ElementContentProperties>> subProcessTasks)
        {
            var sb = new StringBuilder();
            string? taskBestPracticeRelation;
            foreach (var subProcessTask in subProcessTasks)
            {
                var taskSymbioId = subProcessTask.GetAttributeValue<string>("customSolmanid");
                if (string.IsNullOrEmpty(taskSymbioId))
                    taskSymbioId = IdentityManager.GetSolManIds(Convert.ToString(subProcessTask.CreationId), "ELEMENT");
                sb.Append(subProcessTask.CreationId).Append(',').Append(taskSymbioId).Append(';');
            }
            taskBestPracticeRelation = sb.ToString();
            if (!string.IsNullOrWhiteSpace(taskBestPracticeRelation))
                elementWithid.SetAttributeValue("customSolmantaskspsrs", CultureInfo.InvariantCulture.LCID, taskBestPracticeRelation);
        }

        /// <summary>
        /// Worked example: the stored value "c1,s1;c2,s2;" with current tasks c2 and c3 leaves the
        /// entry c1,s1, because c2 is still present. That entry adds a REF_PROCSTEP node s1 with
        /// "X". The attribute then becomes "c2,s2;c3,s3;". With no current tasks, the attribute is
        /// set to null.
        /// </summary>
        private static void UpdatePsrNodesAndMarkForDeletion(JsonStructure jsonStructure, Element elementWithid, string taskBestPracticesRelationListAttribute, IEnumerable<Element<ElementContentProperties>> subProcessTasks)
        {
            var taskBestPracticesRelationList = taskBestPracticesRelationListAttribute.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Split(',')).ToList();

            for (int i = 0; i < taskBestPracticesRelationList.Count; i++)
            {
                bool match = true;
                foreach (var task in subProcessTasks)
                {
                    if (taskBestPracticesRelationList[i][0] == Convert.ToString(task.CreationId))
                    {
                        match = false;
                        break;
                    }
                }
                // An entry whose creation id still belongs to a task is dropped. The i-- keeps the
                // loop on the entry that moved into the freed index.
                if (match == false)
                {
                    taskBestPracticesRelationList.RemoveAt(i);
                    i--;
                }
            }
            foreach (var psrRelation in taskBestPracticesRelationList)
            {
                jsonStructure.SectionNodes.Add(new SectionNode(psrRelation[1], "REF_PROCSTEP", "X"));
            }

            var sb = new StringBuilder();
            string? taskBestPracticesRelationListNew;

            foreach (var subProcessTask in subProcessTasks)
            {
                var taskSymbioId = subProcessTask.GetAttributeValue<string>("customSolmanid");
                if (string.IsNullOrEmpty(taskSymbioId))
                    taskSymbioId = IdentityManager.GetSolManIds(Convert.ToString(subProcessTask.CreationId), "ELEMENT");
                sb.Append(subProcessTask.CreationId).Append(',').Append(taskSymbioId).Append(';');
            }
            taskBestPracticesRelationListNew = sb.ToString();
            if (string.IsNullOrWhiteSpace(taskBestPracticesRelationListNew))
                taskBestPracticesRelationListNew = null;
            elementWithid.SetAttributeValue("customSolmantaskspsrs", CultureInfo.InvariantCulture.LCID, taskBestPracticesRelationListNew);
        }


        /// <summary>
        /// Maps a Symbio element type to its SolMan node type, the type of the group that holds
        /// such nodes, and that group's display name. For example, subProcess maps to PROC in a
        /// PROCGRP named "Processes". Any other type throws a BusinessLogicException.
        /// </summary>
        private Dictionary<string, string> ResolveElementObjectType(Element element)
        {
            Log.Verbose(
                $"{nameof(ResolveElementObjectType)}: Started resolving element object type with ElementId = {element.Id}");

            var objectType = element.Type;
            var objectTypes = new Dictionary<string, string>();

            switch (objectType)
            {
                case "subProcess":
                    objectTypes.Add("elementType", "PROC");
                    objectTypes.Add("groupType", "PROCGRP");
                    objectTypes.Add("groupName", "Processes");
                    break;
                case "mainProcess":
                    objectTypes.Add("elementType", "SCN");
                    objectTypes.Add("groupType", "FOLDERGRP");
                    objectTypes.Add("groupName", "Folders");
                    break;
                case "subCategory":
                    objectTypes.Add("elementType", "FOLDER");
                    objectTypes.Add("groupType", "FOLDERGRP");
                    objectTypes.Add("groupName", "Folders");
                    break;
                case "processHouse":
                    objectTypes.Add("elementType", "E2EROOT");
                    objectTypes.Add("groupType", "ROOTGRP");
                    objectTypes.Add("groupName", "Solution");
                    break;
                default:
                    Log.Error(
                        $"{nameof(ResolveElementObjectType)}: Unknown object type {objectType} for element {element.Id} .");
                    throw new BusinessLogicException($"Unknown object type {objectType} for element {element.Id}");
            }
            Log.Verbose(
                $"{nameof(ResolveElementObjectType)}: Finished resolving element object type with ElementId = {element.Id}");
            return objectTypes;
        }

        /// <summary>
        /// Writes the SolMan id back to Symbio on a minimal copy that holds only ids and type, so
        /// no other attributes are sent. For sub processes it also updates the task PSR list on
        /// that copy from the content of the version being synced. Wait blocks until the update
        /// finishes, and a failure surfaces as an AggregateException.
        /// </summary>
        private void SaveSolManElementIdToSymbio(Element element, string solmanElementId,
            ExternalSystemDataSolMan systemData, JsonStructure jsonStructure)
        {
            var elementCollection = new ElementCollection
            {
                Elements = new List<Element>()
            };

            var symbioElement = new Element()
            {
                Id = element.Id,
                CreationId = element.CreationId,
                Type = element.Type,
                VersionId = element.VersionId
            };

            symbioElement.SetAttributeValue("customSolmanid", CultureInfo.InvariantCulture.LCID, solmanElementId);
            if (element.Type == "subProcess")
            {
                var subprocessContent = _symbioService.GetContent(Convert.ToString(element.VersionId),
                    systemData.SymbioApiUrl, systemData.SymbioToken);
                ManageProcessStepReferencesForSubprocess(element, subprocessContent, jsonStructure, symbioElement);
            }
            elementCollection.Elements.Add(symbioElement);

            _symbioService.CreateOrUpdateElementAsync(elementCollection, systemData.SymbioApiUrl, systemData.SymbioToken, "Processes", "Detail", systemData.MandatoryLanguages, nameof(SaveSolManElementIdToSymbio)).Wait();
        }

        /// <summary>
        /// One step of the upward walk; it returns true when the walk should stop. That happens
        /// when the process house is reached, after the root and library nodes are added, or when
        /// the element is already in the structure. Otherwise it adds the element under a group
        /// whose id belongs to elementParent, and advances lastChildId to that group so the next
        /// step hangs it under the parent.
        /// </summary>
        private bool SynchronizeParent(JsonStructure jsonStructure, ref string lastChildId, Element element,
            bool first,
            Element? elementParent, ExternalSystemDataSolMan systemData, Element? subprocessElement,
            DummySolManIds dummySolManIds)
        {
            Log.Information($"{nameof(SynchronizeParent)}: Started synchronization of element: {element.Id}");

            try
            {
                if (element.Type == "processHouse")
                {
                    return SynchronizeRootAndLibraryElements(jsonStructure, lastChildId, systemData,
                        subprocessElement);
                }

                // The group id comes from the parent's customSolmangroupid, or is derived from the
                // parent id. With no parent it is derived from an empty string.
                var elementId = element.GetAttributeValue<string>("customSolmanid") ?? IdentityManager.GetSolManIds(Convert.ToString(element.Id), "ELEMENT");
                var subProcElementId = string.Empty;
                if (elementParent != null)
                    subProcElementId = Convert.ToString(elementParent.Id);
                var procGroupId = elementParent?.GetAttributeValue<string>("customSolmangroupid") ?? IdentityManager.GetSolManIds(Convert.ToString(subProcElementId), "GROUP");

                if (jsonStructure.SectionNodes.Any(x => x.SectionNodeId != null && x.SectionNodeId.Equals(elementId)))
                {
                    return true;
                }

                lastChildId = SynchronizeStructureElement(jsonStructure, lastChildId, element, first,
                    systemData, elementId, procGroupId);
                if (element.Type.Equals("subProcess") || element.Type.Equals("mainProcess"))
                    SaveSolManElementIdToSymbio(element, elementId, systemData, jsonStructure);

                // Only the starting sub process has its diagram synchronized here; ancestors get
                // nodes only.
                if (first && element.Type == "subProcess")
                    _sapDiagramBL.SynchronizeDiagram(element, jsonStructure, systemData, null, dummySolManIds);

                Log.Information($"{nameof(SynchronizeParent)}: Finished synchronization of element: {element.Id}");
                return false;
            }
            catch (Exception e)
            {
                Log.Error($"{nameof(SynchronizeParent)}: Error synchronization of element: {element.Id}. {e.Message}");
                throw;
            }
        }

        /// <summary>
        /// Ends the upward walk: collects the tasks of the starting sub process, attaches the last
        /// group to the E2E root, and adds the library branch and its step originals. It always
        /// returns true.
        /// </summary>
        private bool SynchronizeRootAndLibraryElements(JsonStructure jsonStructure, string lastChildId,
            ExternalSystemDataSolMan systemData, Element? subprocessElement)
        {
            var initialTasks = new List<Element<ElementContentProperties>>();
            GetTasks(subprocessElement.Id ?? System.Guid.Empty, systemData, initialTasks);

            AddRootElements(jsonStructure, lastChildId, systemData.SymbioTenantId);
            AddLibRootElements(jsonStructure, systemData.SymbioTenantId);

            AddLibProcessStepLibraryElements(jsonStructure, systemData, initialTasks);

            return true;
        }

        /// <summary>
        /// Walks the root path upward from selectedElement, one SynchronizeParent call per level,
        /// until one returns true. The first pass handles selectedElement itself. Every later pass
        /// fetches rootPath[rootPathCounter] from Symbio, validates it, and looks one entry ahead
        /// to get its parent. Trace for sub process S with the path [M, H]: S is added under M's
        /// group, then M under H's group, then H attaches H's group to the E2E root and stops.
        /// </summary>
        private void SynchronizeStructure(Element selectedElement, ExternalSystemDataSolMan systemData,
            JsonStructure jsonStructure, Element subProcessElement, List<Element> rootPath = null)
        {
            var rootPathCounter = 0;
            var first = true;
            var done = false;
            var lastChildId = string.Empty;
            if (rootPath == null)
                rootPath = selectedElement.RootPath;

            // Both checks run before any node is added, so an invalid path leaves the structure
            // untouched.
            HandleNestedSubProcess(rootPath);
            HandleSubProcessAsCategoryChild(rootPath);

            var dummySolManIds = GetDummySolManObject(jsonStructure, systemData);
            while (!done)
            {
                if (!first)
                {
                    selectedElement = GetSymbioElement(rootPath[rootPathCounter], systemData.SymbioTenantId);
                    rootPathCounter++;
                    HandleMainAndSubprocessAsRelatives(selectedElement, systemData);
                    HandleMultipleMainProcesses(selectedElement, rootPathCounter);
                }

                Element? next = null;

                // The process house has no parent to look up. The walk relies on reaching it, or
                // an already-present element, before the index runs past the end of rootPath.
                if (selectedElement.Type != "processHouse")
                {
                    next = GetSymbioElement(rootPath[rootPathCounter], systemData.SymbioTenantId);
                }

                done = SynchronizeParent(jsonStructure, ref lastChildId, selectedElement, first, next, systemData,
                    subProcessElement, dummySolManIds);
                first = false;
            }
        }

        /// <summary>
        /// Adds the node for one element and a group node of the type that holds such elements,
        /// then links them. The element goes under procGroupId, and lastChildId, the group built in
        /// the previous step, goes under this element. The first step has no earlier group to link.
        /// </summary>
        private string SynchronizeStructureElement(JsonStructure jsonStructure,
            string lastChildId, Element element, bool first, ExternalSystemDataSolMan systemData, string elementId,
            string procGroupId)
        {
            jsonStructure.ElementNameHolder.SetElementName(element, "");
            var elementTypes = ResolveElementObjectType(element);
            var node = jsonStructure.AddSectionNode(element, elementTypes["elementType"]);
            CommonUtility.AddResponsibleUser(node, element, systemData, _symbioService);
            jsonStructure.ElementNameHolder.SetElementName(element, elementTypes["groupName"]);
            jsonStructure.SectionNodes.Add(new SectionNode(procGroupId, elementTypes["groupType"]));
            _coronaService.AddAllCoronaElements(jsonStructure, element, systemData);

            if (!first)
            {
                jsonStructure.SetNodeStructure(lastChildId, elementId);
            }

            jsonStructure.SetNodeStructure(elementId, procGroupId);
            return procGroupId;
        }

        /// <summary>
        /// Follows sub process shapes in the diagram. Referenced sub processes defined elsewhere
        /// are built with their own root path, but only when the tenant's syncReferences flag is
        /// true and they are not yet in the structure. Real child sub processes always get their
        /// diagram synchronized. Both kinds are handled recursively.
        /// </summary>
        private void SynchronizeSubProcessReferencesWithRootPath(JsonStructure jsonStructure,
            ExternalSystemDataSolMan systemData, Element? subProcessElement)
        {
            var (child, parent) 
                = GetSubProcessReferences(subProcessElement.Id ?? System.Guid.Empty, systemData);

            bool.TryParse(_configStore.GetAsync("syncReferences_" + systemData.SymbioTenantId).Result, out bool syncReferences);

            if (syncReferences)
            {
                foreach (var subprocessWithChildRef in child)
                {
                    var rootPath = _symbioService.GetRootPath(Convert.ToString(subprocessWithChildRef.Id),
                        systemData.SymbioApiUrl, systemData.SymbioToken, "Processes", "tree");
                    // The first root path entry is the referenced sub process, and its own
                    // RootPath drives the nested walk.
                    var subProcessElementRootPath = rootPath.Elements.FirstOrDefault();

                    var subprocessSolmanId =
                        IdentityManager.GetSolManIds(Convert.ToString(subprocessWithChildRef.Id), "ELEMENT");

                    // The presence check keeps a sub process that is reached along several paths
                    // from being built twice.
                    if (!jsonStructure.SectionNodes.Any(x => x.SectionNodeId != null && x.SectionNodeId.Equals(subprocessSolmanId)))
                    {
                        SynchronizeStructure(subprocessWithChildRef, systemData, jsonStructure, subprocessWithChildRef,
                            subProcessElementRootPath.RootPath);
                        SynchronizeSubProcessReferencesWithRootPath(jsonStructure, systemData,
                            subprocessWithChildRef);
                    }
                }
            }

            foreach (var subprocessWithChildRef in parent)
            {
                // Called once per child, but after the first call it only returns the placeholder
                // ids already present in the structure.
                var dummyIds = GetDummySolManObject(jsonStructure, systemData);
                _sapDiagramBL.SynchronizeDiagram(subprocessWithChildRef, jsonStructure, systemData, subProcessElement, dummyIds);
                SynchronizeSubProcessReferencesWithRootPath(jsonStructure, systemData, subprocessWithChildRef);
            }
        }
    }
}
