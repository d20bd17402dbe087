/*
 * Copies the executables library of a section-node structure into the "it" facet of the Symbio
 * service as "applicationService" elements, and links executables to task elements. For a full
 * sync, SyncLibraryElements finds the root category and the single root group node, and reads the
 * facet's elements once. It then hands off to SyncExecutablesHierarchy, which maps each folder or
 * group node to its child nodes and walks folders recursively down to groups, where executables
 * are created or versioned. GetOrCreate handles one executable on demand and then walks up its
 * parent chain with SynchronizeExecutableParent. CreateExecutableElement builds every element from
 * a node, using DetermineExecutableType, ManageDescription and ManageExecutableName, and the same
 * builder feeds the change check in CompareElementData.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Serilog;
using SolManConnector.SapSolManService.HelperServices;
using SolManConnector.SapSolManService.Model.SymbioExportStructure;
using SolManConnector.SapSolManService.SapSolManServiceWrapper;
using SolManConnector.SymbioServiceBL;
using Symbio.Service.Core.ConfigStore;
using Symbio.Service.Core.Data;

namespace SolManConnector.SapSolManBL.ExportBL.LibraryExportBL
{
    /// <summary>
    /// Supplies the executable-specific behaviour to the shared export base class, whose fields
    /// _symbioService and _complexCustomAttributeService and whose helper methods are used
    /// throughout.
    /// </summary>
    public class ExecutableExport: SolManExportBl
    {
        /// <summary>
        /// Upper bound, in characters, on the element name built by ManageExecutableName. The path
        /// with no object suffix and no Fiori type cuts to 80, one below this.
        /// </summary>
        private const int EXECUTABLES_NAME_LENGTH_LIMIT = 81;
        /// <summary>
        /// Maps each node object type code to its display label, with 13 entries.
        /// GetStereotypesForInsertion creates one stereotype per entry, keyed by the code, and
        /// CreateExecutableElement stores the raw code as the element's stereotype. The labels
        /// match the type strings chosen in DetermineExecutableType.
        /// </summary>
        private readonly Dictionary<string, string> _executableTypes = new Dictionary<string, string>()
        {
            { "EXECTRANLOGCOMP", "Transaction" },
            { "EXECBSPAPPLOGCOMP", "BSP Application" },
            { "CRM_BSP_FRAMELOGCOMP", "CRM People-Centric UI" },
            { "CRM_WEBCLIENTLOGCOMP", "CRM WebClient Application" },
            { "EXECCUSTLOGCOMP", "Custom URL" },
            { "EXECFIORILOGCOMP", "Fiori Application" },
            { "WDY_JAVA_SOLMANLOGCOMP", "Java Web Dynpro" },
            { "EXECPROGLOGCOMP", "Program" },
            { "EXECSFLOGCOMP", "Success Factors Application" },
            { "WEBLINKLOGCOMP", "URL" },
            { "EXECWDYAPPCONFLOGCOMP", "Web Dynpro ABAP Appl. Config" },
            { "EXECWDYAPPLOGCOMP", "Web Dynpro ABAP Application" },
            { "SAP_ST_JOB_DOCU", "Job Documentation" }
        };

        public ExecutableExport(ISapSolManServiceWrapper solManServiceWrapper, ISymbioRestBL symbioService, IConfigStore configStore, Utility.ComplexCustomAttributeService complexCustomAttributeService) : base(solManServiceWrapper, symbioService, configStore, complexCustomAttributeService)
        {
        }

        /// <summary>
        /// Puts the given executables into baseElement.Related under relatedType, replacing what
        /// was there. Only "bestPracticeTask" and "task" elements are handled; anything else, a
        /// null base or an empty list gives an empty result. A null list passes the first check and
        /// then ends in the catch, which also yields an empty result. On success the input list
        /// itself is returned, not the prepared copies.
        /// </summary>
        public override IEnumerable<Element> AddRelated(Element baseElement, string solManElementId, List<Element> relatedElements, ExternalSystemDataSolMan systemData, string relatedType, JsonStructure jsonStructure)
        {
            Log.Verbose("{methodName}: Started adding related executables. BaseElementID={id}.", "AddRelated", baseElement?.Id);
            try
            {
                if (baseElement == null || relatedElements?.Count == 0 || (baseElement.Type != "bestPracticeTask" && baseElement.Type != "task"))
                    return Enumerable.Empty<Element>();

                if (relatedElements?.Count > 1)
                    Log.Verbose("{methodName}: There are more then one related Executable to be added. BestPracticeTask={id}", "AddRelated", baseElement.Id);

                // Clearing an existing list, rather than adding to it, makes repeated calls
                // replace the related executables instead of piling up duplicates.
                if (baseElement.Related.TryGetValue(relatedType, out var existingRelated))
                    existingRelated.Clear();
                else
                    baseElement.Related.Add(relatedType, new List<Element>());

                foreach (var related in relatedElements)
                {
                    // The prepared copy goes into Related, while the reference-node lookup and the
                    // attribute handling below still use the original element and its "id"
                    // attribute.
                    var preparedElement = PrepareElementForRelated(related);
                    baseElement.Related[relatedType].Add(preparedElement);
                    var executableRefNode = GetExecutableRefNode(solManElementId, related, jsonStructure);
                    // Only "task" elements get custom attribute handling; a "bestPracticeTask"
                    // receives just the related list. The reference node passed on may be null
                    // when no matching node was found.
                    if (baseElement.Type == "task")
                        _complexCustomAttributeService.SolManToSymbioHandleLibraryElement(baseElement, related, executableRefNode);
                }

                Log.Verbose("{methodName}: Finished adding related executables. BaseElementID={id}.", "AddRelated", baseElement?.Id);
                return relatedElements;
            }
            catch (Exception e)
            {
                var baseElementId = baseElement?.Id;
                var baseElementName = baseElement?.GetAttributeValue<string>("name", 1033);

                Log.Error("{methodName}: Error adding related Executable element to BestPracticeTask [name={name}, id={id}]. Error message: {error}.", "AddRelated", baseElementName, baseElementId, e.Message + e.InnerException?.Message);
                return Enumerable.Empty<Element>();
            }

        }

        /// <summary>
        /// Returns the element and whether it already existed in Symbio. A node id missing from the
        /// structure gives (null, false). An existing element found by its "id" attribute gives
        /// (element, true). Otherwise a new element is built, stored, read back from the response
        /// and connected into the folder chain, giving (element, false). Errors are logged and
        /// rethrown.
        /// </summary>
        public override (Element, bool) GetOrCreate(string elementId, ExternalSystemDataSolMan systemData, JsonStructure jsonStructure)
        {
            Log.Verbose("{methodName}: Started getting or creating Executable element. ElementID={id}.", "GetOrCreate", elementId);
            try
            {
                var executableNode = jsonStructure.SectionNodes.FirstOrDefault(x => x.SectionNodeId == elementId);
                if (executableNode == null)
                    return (null, false);

                // Checked only after the node is confirmed in the structure, so ids unknown to the
                // structure never reach Symbio.
                if (TryGetSolManElementFromSymbio(elementId, "id", "it", out var executableElement, systemData))
                    return (executableElement, true);

                executableElement = CreateExecutableElement(executableNode, systemData);
                if (executableElement == null)
                    return (null, false);

                // Blocks on the async call. The element is stored alone, in a one-item collection.
                var createdCollection = _symbioService.CreateOrUpdateElementAsync(new ElementCollection() { Elements = new List<Element>() { executableElement } }, systemData.SymbioApiUrl, systemData.SymbioToken, "it", "Detail", systemData.MandatoryLanguages, "GetOrCreate").Result;
                // The stored element is picked from the response by its "id" attribute, which
                // CreateExecutableElement set to the node id.
                executableElement = GetElementFromElementCollection("id", elementId, createdCollection);
                SynchronizeExecutableParent(elementId, executableElement, jsonStructure, systemData);

                Log.Verbose("{methodName}: Finished getting or creating Executable element. ElementID={id}.", "GetOrCreate", elementId);
                return (executableElement, false);
            }
            catch (Exception e)
            {
                Log.Error("{methodName}: Error getting or creating the Executable element. ExecutableID={id} .Error message: {error}.", "GetOrCreate", elementId, e.Message + e.InnerException?.Message);
                throw;
            }
        }

        /// <summary>
        /// Yields at most one id: the node's "LOGCOMPID" attribute. A blank node id, a missing
        /// node, a blank attribute or any exception all give an empty list, so callers never see
        /// this method throw.
        /// </summary>
        public override List<string> GetRelatedIdsFromSolmanStructure(string baseStructureNodeId, JsonStructure jsonStructure, string type)
        {
            try
            {
                Log.Verbose("{methodName}: Started getting related items IDs from SolMan structure. ElementID={id}.", "GetRelatedIdsFromSolmanStructure", baseStructureNodeId);
                if (string.IsNullOrWhiteSpace(baseStructureNodeId))
                    return new List<string>();

                var executableNode = jsonStructure.SectionNodes.FirstOrDefault(node => node.SectionNodeId == baseStructureNodeId);
                if (executableNode == null)
                    return new List<string>();

                var logicalComponentGroupId = executableNode.GetAttributeValue("LOGCOMPID");
                Log.Verbose("{methodName}: Finished getting related items IDs from SolMan structure. ElementID={id}.", "GetRelatedIdsFromSolmanStructure", baseStructureNodeId);
                if (string.IsNullOrWhiteSpace(logicalComponentGroupId))
                    return new List<string>();

                return new List<string>() { logicalComponentGroupId };
            }
            catch (Exception e)
            {
                Log.Error("{methodName}: Error Getting LCG ID from the Executable node. Error message: {error}", "GetRelatedIdsFromSolmanStructure", e.Message);
                return new List<string>();
            }
        }

        /// <summary>
        /// Builds one stereotype per _executableTypes entry, 13 in all, named "SolMan_" plus the
        /// label, with base type "applicationServiceType" and the type code as key. For example,
        /// "EXECPROGLOGCOMP" yields "SolMan_Program". Any failure is logged and rethrown.
        /// </summary>
        public override IEnumerable<StereotypeModel> GetStereotypesForInsertion(ExternalSystemDataSolMan systemData, ILookup<string, StereotypeModel> symbioStereotypes)
        {
            Log.Verbose("GetStereotypesForInsertion: Creating Executables Stereotypes started.");
            try
            {
                var stereotypes = new List<StereotypeModel>();
                foreach (var executableType in _executableTypes)
                {
                    var stereotype = CreateNewStereotypeElement("SolMan_" + executableType.Value, "applicationServiceType", executableType.Key, symbioStereotypes, systemData, true);
                    stereotypes.Add(stereotype);
                }
                Log.Verbose("GetStereotypesForInsertion: Creating executable types finished.");
                return stereotypes;
            }
            catch (Exception e)
            {
                Log.Error("GetStereotypesForInsertion: Creating executable Stereotypes failed. " + e.Message);
                throw;
            }
        }

        /// <summary>
        /// Entry point of the full executables sync. It returns false on null input, a missing root
        /// category, a missing root group node or any exception, and true once the hierarchy walk
        /// has run, even if single folders or children failed inside it and were only logged.
        /// </summary>
        public override bool SyncLibraryElements(JsonStructure jsonStructure, ExternalSystemDataSolMan systemData)
        {
            Log.Information("*** SYNCHRONIZATION OF EXECUTABLES HAS STARTED ***");

            if (systemData == null || jsonStructure == null)
                return false;

            try
            {
                // The "executablesRoot" key ties this lookup to the same root category that
                // SynchronizeExecutableParent uses for nodes directly under "LIBEXECROOT".
                var rootCategoryElement = GetOrCreateRootCategoryElement("SAP Executables", "buildingBlock", "it", "executablesRoot", systemData);
                var executablesLibRootGroupSectionNodeId = GetExecutablesRootGroupSectionNodeId(jsonStructure);
                if (rootCategoryElement == null || string.IsNullOrWhiteSpace(executablesLibRootGroupSectionNodeId))
                    return false;

                // Reads all "it" facet elements once, with only name, id and customSolmanid. Every
                // later lookup in the walk uses this snapshot, so elements created during the run
                // are not found in it.
                var symbioItFacetElements = _symbioService.GetElements(systemData.SymbioApiUrl, systemData.SymbioToken, "it", "Detail", new string[] { "name", "id", "customSolmanid" }, null);
                SyncExecutablesHierarchy(executablesLibRootGroupSectionNodeId, rootCategoryElement, symbioItFacetElements, jsonStructure, systemData);

                Log.Information("*** SYNCHRONIZATION OF EXECUTABLES HAS FINISHED ***");
                return true;
            }
            catch (Exception e)
            {
                Log.Error("*** SYNCHRONIZATION OF EXECUTABLES HAS FAILED *** \n {methodName}: Error: Creating executable elements failed. Error Message: {error}.", "SyncLibraryElements", e.Message + (e.InnerException?.Message ?? string.Empty));
                return false;
            }
        }

        /// <summary>
        /// Returns true when the stored element matches one rebuilt from the node, meaning no
        /// update is needed. A blank id or a null element or node returns false with updatedElement
        /// left null. The executableElement argument is only null-checked; the comparison uses a
        /// fresh fetch from Symbio. Exceptions are logged and rethrown.
        /// </summary>
        private bool CompareElementData(string elementId, Element executableElement, SectionNode executableNode, ExternalSystemDataSolMan systemData, out Element updatedElement)
        {
            updatedElement = null;
            Log.Verbose("CompareElementData: Started comparing existing element. ElementID=" + elementId + ".");
            if (string.IsNullOrWhiteSpace(elementId))
            {
                Log.Verbose("CompareElementData: Unable to compare executable. No element ID provided.");
                return false;
            }
            if (executableElement == null)
            {
                Log.Verbose("CompareElementData: Unable to compare executable. ElementID=" + elementId + ". Executable element is null.");
                return false;
            }
            if (executableNode == null)
            {
                Log.Verbose("CompareElementData: Unable to compare executable. ElementID=" + elementId + ". Solman node is null.");
                return false;
            }
            try
            {
                TryGetSolManElementFromSymbio(elementId, "id", "it", out var existingElement, systemData);
                updatedElement = CreateExecutableElement(executableNode, systemData);
                if (updatedElement == null || existingElement == null)
                {
                    Log.Verbose("CompareElementData: Unable to compare executables. One of the elements for comparison is null. ElementID=" + elementId + ".");
                    return false;
                }

                // Copying the stored Id and VersionId onto the rebuilt element lets the caller
                // pass it straight on as the new version of that same element.
                if (existingElement.Id.HasValue)
                    updatedElement.Id = existingElement.Id;
                if (existingElement.VersionId.HasValue)
                    updatedElement.VersionId = existingElement.VersionId;

                return CompareElements(existingElement, updatedElement, systemData);
            }
            catch (Exception e)
            {
                Log.Error("CompareElementData: Error comparing existing executable. ExecutableID=" + elementId + " .Error message: " + e.Message + e.InnerException?.Message + ".");
                throw;
            }
        }

        /// <summary>
        /// Compares field by field and stops at the first difference: type, stereotype, the "id",
        /// "customExecutabletype" and "customExecutableobject" attributes, names and descriptions
        /// in the mandatory languages, the action, then the owner and author relations.
        /// </summary>
        private bool CompareElements(Element existingElement, Element updatedElement, ExternalSystemDataSolMan systemData)
        {
            if (!updatedElement.Type.Equals(existingElement.Type)) return false;
            if (!updatedElement.Stereotype.Equals(existingElement.Stereotype)) return false;
            if (!updatedElement.GetAttributeValue<string>("id", CultureInfo.InvariantCulture.LCID).Equals(existingElement.GetAttributeValue<string>("id", CultureInfo.InvariantCulture.LCID))) return false;
            if (!updatedElement.GetAttributeValue<string>("customExecutabletype", CultureInfo.InvariantCulture.LCID).Equals(existingElement.GetAttributeValue<string>("customExecutabletype", CultureInfo.InvariantCulture.LCID))) return false;
            // A node without an object gives a null object, so the values are compared with the
            // static string.Equals, which takes null on either side.
            if (!string.Equals(updatedElement.GetAttributeValue<string>("customExecutableobject", CultureInfo.InvariantCulture.LCID), existingElement.GetAttributeValue<string>("customExecutableobject", CultureInfo.InvariantCulture.LCID))) return false;
            if (!CompareMandatoryLanguageNameAttribute(existingElement, updatedElement, systemData)) return false;
            if (!CompareMandatoryLanguageDescriptionAttribute(existingElement, updatedElement, systemData)) return false;
            // The action is compared only when the rebuilt element carries one, which
            // CreateExecutableElement sets only for a non-blank action; elements without one skip
            // this step.
            if (updatedElement.Attributes.ContainsKey("customExecutableaction")
                && !updatedElement.GetAttributeValue<string>("customExecutableaction", CultureInfo.InvariantCulture.LCID).Equals(existingElement.GetAttributeValue<string>("customExecutableaction", CultureInfo.InvariantCulture.LCID)))
            {
                return false;
            }
            if (!CompareRelated("owner", existingElement, updatedElement)) return false;
            if (!CompareRelated("author", existingElement, updatedElement)) return false;
            return true;
        }

        /// <summary>
        /// Builds an unsaved element from a node. Its stereotype is the raw node object type,
        /// matching the stereotype keys created from _executableTypes. The description and name
        /// come from the values DetermineExecutableType picks. The "id" attribute holds the node
        /// id, which is the key for every later lookup. The author is the token proxy user.
        /// </summary>
        private Element CreateExecutableElement(SectionNode executableNode, ExternalSystemDataSolMan systemData)
        {
            // The logical component id is discarded here; groups are attached separately in
            // SyncExecutablesGroup.
            var (name, type, _, objectName, action) = DetermineExecutableType(executableNode);

            var executable = new Element
            {
                Type = "applicationService",
                Stereotype = executableNode.SectionNodeObjectType
            };

            ManageDescription(name, objectName, type, action, systemData, executable);
            ManageExecutableName(name, objectName, type, systemData, executable);

            executable.SetAttributeValue("id", CultureInfo.InvariantCulture.LCID, executableNode.SectionNodeId);
            executable.SetAttributeValue("customExecutabletype", CultureInfo.InvariantCulture.LCID, type);
            executable.SetAttributeValue("customExecutableobject", CultureInfo.InvariantCulture.LCID, objectName);
            if (!string.IsNullOrWhiteSpace(action))
                executable.SetAttributeValue("customExecutableaction", CultureInfo.InvariantCulture.LCID, action);

            executable.Related.Add("author", new List<Element>() { _symbioService.GetSymbioTokenProxy(systemData) });
            CommonSymbioUtility.AddResponsibleUser(_symbioService, executable, systemData, executableNode);

            return executable;
        }

        /// <summary>
        /// Chooses, per node object type, which attributes give the name and the object, and the
        /// display label. For example, an "EXECTRANLOGCOMP" node with a blank "_DESCRIPTION" and
        /// "TRANID" = "VA01" gives name "VA01", type "Transaction" and object "VA01". An unknown
        /// type gives an empty name and object, the raw code as type, and a warning. Only the Fiori
        /// case returns an action.
        /// </summary>
        private (string name, string type, string logicalComponentId, string objectName, string action) DetermineExecutableType(SectionNode executableNode)
        {
            // Null-safe helper: it gives null when the node has no attributes or none of that
            // type, and otherwise takes the attribute's first value.
            string GetAttribute(string attributeType) =>
                executableNode.SectionNodeAttributes?.FirstOrDefault(x => x.AttributeType == attributeType)?.Values.FirstOrDefault();

            var name = string.Empty;
            var type = executableNode.SectionNodeObjectType;
            var logicalComponentId = executableNode.SectionNodeAttributes.Find(x => x.AttributeType == "LOGCOMPID")?.Values.FirstOrDefault();
            var objectName = string.Empty;

            switch (executableNode.SectionNodeObjectType)
            {
                case "EXECTRANLOGCOMP":
                    name = GetAttribute("_DESCRIPTION");
                    if (string.IsNullOrWhiteSpace(name))
                        name = GetAttribute("TRANID");
                    type = "Transaction";
                    objectName = GetAttribute("TRANID");
                    return (name, type, logicalComponentId, objectName, null);
                case "EXECBSPAPPLOGCOMP":
                    name = GetAttribute("BSPAPPID");
                    type = "BSP Application";
                    objectName = GetAttribute("BSPAPPID");
                    return (name, type, logicalComponentId, objectName, null);
                case "CRM_BSP_FRAMELOGCOMP":
                    name = GetAttribute("CRM_BSP_FRAMEID");
                    type = "CRM People-Centric UI";
                    objectName = GetAttribute("CRM_BSP_FRAMEID");
                    return (name, type, logicalComponentId, objectName, null);
                case "CRM_WEBCLIENTLOGCOMP":
                    name = GetAttribute("CRMWEBCLIENTLOGLINKID");
                    type = "CRM WebClient Application";
                    objectName = GetAttribute("CRMWEBCLIENTLOGLINKID");
                    return (name, type, logicalComponentId, objectName, null);
                case "EXECCUSTLOGCOMP":
                    name = GetAttribute("DESCRIPTION");
                    type = "Custom URL";
                    objectName = GetAttribute("CUSTELEMENTID");
                    return (name, type, logicalComponentId, objectName, null);
                case "EXECFIORILOGCOMP":
                    name = GetAttribute("DESCRIPTION");
                    type = "Fiori Application";
                    objectName = GetAttribute("FIORI_SEMANTIC_OBJECT");
                    var action = GetAttribute("FIORI_ACTION");
                    return (name, type, logicalComponentId, objectName, action);
                case "WDY_JAVA_SOLMANLOGCOMP":
                    name = GetAttribute("DESCRIPTION");
                    type = "Java Web Dynpro";
                    objectName = GetAttribute("WDY_JAVA_SOLMANID");
                    return (name, type, logicalComponentId, objectName, null);
                case "EXECPROGLOGCOMP":
                    name = GetAttribute("_DESCRIPTION");
                    if (string.IsNullOrWhiteSpace(name))
                        name = GetAttribute("PROGID");
                    type = "Program";
                    objectName = GetAttribute("PROGID");
                    return (name, type, logicalComponentId, objectName, null);
                case "EXECSFLOGCOMP":
                    name = GetAttribute("DESCRIPTION");
                    type = "Success Factors Application";
                    objectName = GetAttribute("SFDEEPLINK");
                    return (name, type, logicalComponentId, objectName, null);
                case "WEBLINKLOGCOMP":
                    name = GetAttribute("DESCRIPTION");
                    type = "URL";
                    objectName = GetAttribute("WEBLINKKEY");
                    return (name, type, logicalComponentId, objectName, null);
                case "EXECWDYAPPCONFLOGCOMP":
                    name = GetAttribute("WDYAPPCONFIGID");
                    type = "Web Dynpro ABAP Appl. Config";
                    objectName = GetAttribute("WDYAPPCONFIGID");
                    return (name, type, logicalComponentId, objectName, null);
                case "EXECWDYAPPLOGCOMP":
                    name = GetAttribute("WDYAPPID");
                    type = "Web Dynpro ABAP Application";
                    objectName = GetAttribute("WDYAPPID");
                    return (name, type, logicalComponentId, objectName, null);
                case "SAP_ST_JOB_DOCU":
                    name = GetAttribute("_JOB_NAME");
                    type = "Job Documentation";
                    objectName = GetAttribute("_JOB_NAME");
                    return (name, type, logicalComponentId, objectName, null);
                default:
                    Log.Warning("{message}: Error, no type {type} found!", "DetermineExecutableType", executableNode.SectionNodeObjectType);
                    return (name, type, logicalComponentId, objectName, null);
            }
        }

        /// <summary>
        /// Finds the node that references the given executable among the children of the element's
        /// structure node, reached through "EXECGRP" groups, by matching SectionNodeReference to
        /// the executable's "id". A blank id or a node with no children gives null. With several
        /// matches the last one wins and a warning is logged.
        /// </summary>
        private SectionNode GetExecutableRefNode(string solManElementId, Element related, JsonStructure jsonStructure)
        {
            SectionNode executableRefNode = null;
            try
            {
                var executableId = related.GetAttributeValue<string>("id", CultureInfo.InvariantCulture.LCID);
                if (string.IsNullOrWhiteSpace(executableId))
                    return executableRefNode;

                if (!jsonStructure.SectionStructures.TryGetValue(solManElementId, out var bestPracticeChildrenNodeIds) || bestPracticeChildrenNodeIds.Count == 0)
                    return executableRefNode;

                var allChildNodesIds = jsonStructure.GetRelatedGroupChildrenIds(bestPracticeChildrenNodeIds, "EXECGRP");
                int numberOfExecutablesWithSameId = 0;
                foreach (var execRefNodeId in allChildNodesIds)
                {
                    var node = jsonStructure.SectionNodes.FirstOrDefault(node => node.SectionNodeId == execRefNodeId);
                    if (node == null)
                        continue;
                    var executableRef = node.SectionNodeReference;
                    if (string.IsNullOrWhiteSpace(executableRef))
                        continue;

                    // Keeps overwriting, so the result is the last matching node in the order of
                    // allChildNodesIds.
                    if (executableRef == executableId)
                    {
                        executableRefNode = node;
                        numberOfExecutablesWithSameId++;
                    }
                }
                if (numberOfExecutablesWithSameId > 1)
                    Log.Warning("{methodName}: More executables with the same ID are attached. Only one will be synchronized.", "GetExecutableRefNode");
                return executableRefNode;
            }
            catch (Exception e)
            {
                Log.Error("{methodName}: Error getting executables section node form json structure. Error message: {err}.", "GetExecutableRefNode", e.Message + (e.InnerException?.Message ?? string.Empty));
                throw;
            }
        }

        /// <summary>
        /// Returns the only child of the first "LIBEXECROOT" node. A missing root, a root whose
        /// structure entry does not hold exactly one child, or any exception gives an empty string,
        /// which SyncLibraryElements treats as failure.
        /// </summary>
        private string GetExecutablesRootGroupSectionNodeId(JsonStructure jsonStructure)
        {
            try
            {
                var libExecRootId = jsonStructure.SectionNodes.FirstOrDefault(x => x.SectionNodeObjectType.Equals("LIBEXECROOT"))?.SectionNodeId;
                if (string.IsNullOrWhiteSpace(libExecRootId))
                    return string.Empty;
                if (!jsonStructure.SectionStructures.Any(x => x.Key == libExecRootId && x.Value.Count == 1))
                    return string.Empty;

                return jsonStructure.SectionStructures.First(x => x.Key == libExecRootId && x.Value.Count == 1).Value.FirstOrDefault();
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Looks up the folder's category in the snapshot by "customSolmanid". If it is missing,
        /// the category is created, named after the folder's "DESCRIPTION", and connected to the
        /// given parent. An existing category is returned as is and never re-parented. Null means
        /// creation gave nothing back, and the caller then skips the folder.
        /// </summary>
        private Element GetOrCreateExecutableCategory(string executableFolderNodeId, Element symbioParentElement, ElementCollection symbioItFacetElements, JsonStructure jsonStructure, ExternalSystemDataSolMan systemData)
        {
            var folderNode = jsonStructure.SectionNodes.FirstOrDefault(x => x.SectionNodeId == executableFolderNodeId);
            var categoryElement = GetElementFromElementCollection("customSolmanid", executableFolderNodeId, symbioItFacetElements);
            if (categoryElement == null)
            {
                var categoryName = folderNode?.SectionNodeAttributes?.FirstOrDefault(x => x.AttributeType == "DESCRIPTION")?.Values.FirstOrDefault();
                categoryElement = CommonSymbioUtility.CreateCategoryElement(categoryName, "buildingBlock", executableFolderNodeId, "customSolmanid", systemData);
                var categoryCollection = _symbioService.CreateOrUpdateElementAsync(new ElementCollection() { Elements = new List<Element>() { categoryElement } }, systemData.SymbioApiUrl, systemData.SymbioToken, "it", "Detail", systemData.MandatoryLanguages, "GetOrCreateExecutableCategory").Result;
                categoryElement = GetElementFromElementCollection("customSolmanid", executableFolderNodeId, categoryCollection);
                if (categoryElement == null)
                    return categoryElement;

                ConnectElementsWithParentInSymbio(new List<Element>() { categoryElement }, symbioParentElement, "it", systemData);
            }
            return categoryElement;
        }

        /// <summary>
        /// Writes one description in every mandatory language, joined by "&lt;BR /&gt;". For
        /// example, type "Fiori Application", name "Sales", object "SalesOrder" and action
        /// "display" give "Type: Fiori Application&lt;BR /&gt;Name: Sales&lt;BR /&gt;Object:
        /// SalesOrder&lt;BR /&gt;Action: display". Blank parts are left out, though their
        /// separators are not always removed.
        /// </summary>
        private void ManageDescription(string name, string objectName, string type, string action, ExternalSystemDataSolMan systemData, Element executable)
        {
            var description = new StringBuilder();
            if (!string.IsNullOrWhiteSpace(type))
            {
                description.Append("Type: ");
                description.Append(type);
                description.Append("<BR />");
            }
            if (!string.IsNullOrWhiteSpace(name))
            {
                description.Append("Name: ");
                description.Append(name);
                description.Append("<BR />");
            }
            if (!string.IsNullOrWhiteSpace(objectName))
            {
                description.Append("Object: ");
                description.Append(objectName);
            }
            if (!string.IsNullOrWhiteSpace(action))
            {
                description.Append("<BR />");
                description.Append("Action: ");
                description.Append(action);
            }
            // The same decoded text is stored for each language; nothing here is translated.
            foreach (int language in systemData.MandatoryLanguages)
                executable.SetAttributeValue("description", language, CommonUtility.ToHtmlDecoded(description.ToString()));
        }

        /// <summary>
        /// Sets the element name in every mandatory language. A blank name falls back to the
        /// object, then to "Unknown". Except for Fiori, the name becomes "name [object]" within the
        /// limit. When the name fell back to the object, this repeats it: object "VA01" alone gives
        /// "VA01 [VA01]".
        /// </summary>
        private void ManageExecutableName(string execName, string execObject, string execType, ExternalSystemDataSolMan systemData, Element executable)
        {
            if (string.IsNullOrWhiteSpace(execName))
                execName = execObject;
            if (string.IsNullOrWhiteSpace(execName))
            {
                Log.Warning(string.Format("Unable to resolve the executable name for executable with ID: {0}. Set to \"Unknown\".", executable.Id));
                execName = "Unknown";
            }

            int nameLength = execName.Length;
            int objectLength = execObject?.Length ?? 0;

            switch (execType)
            {
                // Fiori names come from DESCRIPTION and get no object suffix here. When
                // shortening, a trailing "[...]" part of the name is kept intact if it leaves room
                // for the separating space; a longer one is cut with the name.
                case "Fiori Application":
                    if (nameLength > EXECUTABLES_NAME_LENGTH_LIMIT)
                    {
                        // Example: a 100-character name with "[ABC]" starting at index 95 gives
                        // 100 - 95 = 5, which is below 81. The suffix is 5 long, so the first 75
                        // characters, a space and "[ABC]" make exactly 81.
                        int bracketIndex = execName.LastIndexOf('[');
                        if (bracketIndex > -1 && nameLength - bracketIndex < EXECUTABLES_NAME_LENGTH_LIMIT)
                        {
                            var objectSuffix = execName.Substring(bracketIndex);
                            execName = execName.Substring(0, EXECUTABLES_NAME_LENGTH_LIMIT - objectSuffix.Length - 1);
                            execName = execName + " " + objectSuffix;
                        }
                        else
                        {
                            // Without a bracket, or with a suffix too long to keep, the name is
                            // cut to exactly the limit.
                            execName = execName.Substring(0, EXECUTABLES_NAME_LENGTH_LIMIT);
                        }
                    }
                    break;
                default:
                    // With no object, or an object too long to fit in the limit beside the
                    // brackets, only the name itself is shortened, to its first 80 characters.
                    if (objectLength == 0 || objectLength + 3 > EXECUTABLES_NAME_LENGTH_LIMIT)
                    {
                        if (nameLength > EXECUTABLES_NAME_LENGTH_LIMIT)
                            execName = execName.Substring(0, 80);
                    }
                    else
                    {
                        // Example: a 90-character name with object "VA01" gives 90 + 4 + 3 = 97,
                        // which is over 81. The name is cut to 81 - 4 - 3 = 74 characters, and "
                        // [VA01]" adds 7, for 81 in total. The 3 covers the space and both
                        // brackets.
                        if (nameLength + objectLength + 3 > EXECUTABLES_NAME_LENGTH_LIMIT)
                            execName = execName.Substring(0, EXECUTABLES_NAME_LENGTH_LIMIT - objectLength - 3);
                        execName = execName + " [" + execObject + "]";
                    }
                    break;
            }

            CommonSymbioUtility.SetNameForEveryMandatoryLanguage(execName, systemData, executable);
        }

        /// <summary>
        /// Creates or finds the folder's category, then handles the children. Children of a
        /// "LIBEXECACHGRP" node are synced as subfolders under this category. "LIBEXECGRP" children
        /// are synced as executable groups, and other child types are ignored. Each child has its
        /// own try/catch, so one failure only logs and its siblings still run. The hierarchyLevel
        /// parameter is passed by value and serves only the log output.
        /// </summary>
        private void SyncExecutablesFolder(string executableFolderNodeId, Element symbioParentElement, ElementCollection symbioItFacetElements, JsonStructure jsonStructure, ExternalSystemDataSolMan systemData, int hierarchyLevel, Dictionary<string, HashSet<SectionNode>> sectionNodeMappings)
        {
            hierarchyLevel++;

            Log.Verbose("{methodName}: Start creating executables category. FolderNodeId: {id}. Hierarchy level: {level}.", "SyncExecutablesFolder", executableFolderNodeId, hierarchyLevel);

            // If no category can be had, the whole subtree below this folder is skipped.
            var categoryElement = GetOrCreateExecutableCategory(executableFolderNodeId, symbioParentElement, symbioItFacetElements, jsonStructure, systemData);
            if (categoryElement == null)
                return;

            sectionNodeMappings.TryGetValue(executableFolderNodeId, out var folderChildren);
            Log.Verbose("{methodName}: Number of child elements of the folder: {count}.", "SyncExecutablesFolder", folderChildren?.Count);
            if (folderChildren == null || !folderChildren.Any())
                return;

            foreach (var childNode in folderChildren)
            {
                try
                {
                    if (childNode.SectionNodeObjectType == "LIBEXECACHGRP")
                    {
                        // The "LIBEXECACHGRP" node gets no category of its own; its children hang
                        // directly under the current folder's category.
                        sectionNodeMappings.TryGetValue(childNode.SectionNodeId, out var subFolders);
                        Log.Verbose("{methodName}: Number of child folder elements of the folder: {count}.", "SyncExecutablesFolder", subFolders?.Count);
                        if (subFolders != null && subFolders.Any())
                        {
                            foreach (var subFolder in subFolders)
                            {
                                SyncExecutablesFolder(subFolder.SectionNodeId, categoryElement, symbioItFacetElements, jsonStructure, systemData, hierarchyLevel, sectionNodeMappings);
                            }
                        }
                    }
                    else if (childNode.SectionNodeObjectType == "LIBEXECGRP")
                    {
                        SyncExecutablesGroup(childNode.SectionNodeId, categoryElement, symbioItFacetElements, systemData, hierarchyLevel, sectionNodeMappings);
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("{methodName}: Error adding Executables element. Error message: {error}.", "SyncExecutablesFolder", ex.Message);
                }
            }

            Log.Verbose("{methodName}: Finished creating executables category. FolderNodeId: {id}. Hierarchy level: {level}.", "SyncExecutablesFolder", executableFolderNodeId, hierarchyLevel);
        }

        /// <summary>
        /// Handles every child of a group in parallel. A child missing from the snapshot is built
        /// new, marked read-only, given its logical component group and collected. A child already
        /// present is compared and, when it differs, versioned and updated on its own inside the
        /// loop. New elements are then stored in one batch, connected to the parent category and
        /// released; existing ones are not re-parented here.
        /// </summary>
        private void SyncExecutablesGroup(string executablesGroupId, Element symbioParentCategory, ElementCollection symbioItFacetElements, ExternalSystemDataSolMan systemData, int hierarchyLevel, Dictionary<string, HashSet<SectionNode>> sectionNodeMappings)
        {
            hierarchyLevel++;
            Log.Verbose("{methodName}: Start creating executables group. GroupNodeId: {id}. Hierarchy level: {level}.", "SyncExecutablesGroup", executablesGroupId, hierarchyLevel);

            sectionNodeMappings.TryGetValue(executablesGroupId, out var groupChildren);
            Log.Verbose("{methodName}: Number of child elements: {count}.", "SyncExecutablesGroup", groupChildren?.Count);
            if (groupChildren == null || !groupChildren.Any())
                return;

            var collection = new ElementCollection() { Elements = new List<Element>() };
            Parallel.ForEach(groupChildren, child =>
            {
                var executableElement = GetElementFromElementCollection("id", child.SectionNodeId, symbioItFacetElements);
                if (executableElement == null)
                {
                    executableElement = CreateExecutableElement(child, systemData);
                    executableElement.SetReadOnly = true;
                    AttachExistingLogicalComponentGroupToSymbioElement(executableElement, child, symbioItFacetElements, "servesApplications");
                    // The lock is needed because List<T> is not safe for concurrent Add from
                    // Parallel.ForEach threads.
                    lock (collection)
                    {
                        collection.Elements.Add(executableElement);
                    }
                }
                else
                {
                    // False also covers missing inputs, in which case updatedElement is null.
                    if (!CompareElementData(child.SectionNodeId, executableElement, child, systemData, out var updatedElement))
                        CreateNewVersionAndUpdateElement(updatedElement, "it", systemData);
                }
            });

            if (collection.Elements.Count > 0)
            {
                var createdCollection = _symbioService.CreateOrUpdateElementAsync(collection, systemData.SymbioApiUrl, systemData.SymbioToken, "it", "Detail", systemData.MandatoryLanguages, "SyncExecutablesGroup").Result;
                // Only the newly created elements from the response are connected and released.
                ConnectElementsWithParentInSymbio(createdCollection?.Elements, symbioParentCategory, "it", systemData);
                ReleaseElements(createdCollection?.Elements, systemData);
            }

            Log.Verbose("{methodName}: Finished creating executables group. GroupNodeId: {id}. Hierarchy level: {level}.", "SyncExecutablesGroup", executablesGroupId, hierarchyLevel);
        }

        /// <summary>
        /// Builds a map from every "LIBEXECACH", "LIBEXECACHGRP" and "LIBEXECGRP" node id to the
        /// set of nodes listed as its children in SectionStructures. Only "LIBEXECACH" children of
        /// the root group are then synced, each in its own try/catch. Errors outside those loops,
        /// including a duplicate node id in the map, are logged and rethrown.
        /// </summary>
        private void SyncExecutablesHierarchy(string executablesLibRootGroupSectionNodeId, Element rootCategoryElement, ElementCollection symbioItFacetElements, JsonStructure jsonStructure, ExternalSystemDataSolMan systemData)
        {
            Log.Verbose("{methodName}: Started sync of the Executables hierarchy.", "SyncExecutablesHierarchy");
            try
            {
                int hierarchyLevel = 0;
                if (jsonStructure == null || rootCategoryElement == null || systemData == null || string.IsNullOrWhiteSpace(executablesLibRootGroupSectionNodeId))
                    return;

                Log.Verbose("{methodName}: Started MATERIALISATION.", "SyncExecutablesHierarchy");
                var hierarchyMap = new Dictionary<string, HashSet<SectionNode>>();

                foreach (var item in jsonStructure.SectionNodes)
                {
                    if (item.SectionNodeObjectType == "LIBEXECACH"
                        || item.SectionNodeObjectType == "LIBEXECACHGRP"
                        || item.SectionNodeObjectType == "LIBEXECGRP")
                    {
                        // For each such node, all nodes are scanned for ids in its child list, so
                        // this step grows with the square of the node count.
                        hierarchyMap.Add(item.SectionNodeId, jsonStructure.SectionNodes.Where(x => jsonStructure.SectionStructures.TryGetValue(item.SectionNodeId, out var structureFolder) && structureFolder.Contains(x.SectionNodeId)).ToHashSet());
                    }
                }
                Log.Verbose("{methodName}: Finished MATERIALISATION.", "SyncExecutablesHierarchy");

                // The root group must itself be one of the three mapped types; otherwise it has no
                // entry here and nothing is synced.
                hierarchyMap.TryGetValue(executablesLibRootGroupSectionNodeId, out var executablesLibRootGroupNodeChildren);
                if (executablesLibRootGroupNodeChildren == null || !executablesLibRootGroupNodeChildren.Any())
                    return;
                foreach (var node in executablesLibRootGroupNodeChildren)
                {
                    try
                    {
                        if (node.SectionNodeObjectType == "LIBEXECACH")
                        {
                            // Starts at level 0, so top folders log level 1.
                            SyncExecutablesFolder(node.SectionNodeId, rootCategoryElement, symbioItFacetElements, jsonStructure, systemData, hierarchyLevel, hierarchyMap);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error("{methodName}: Error sync of the Executables hierarchy. Message: {error}.", "SyncExecutablesHierarchy", ex.Message + (ex.InnerException?.Message ?? string.Empty));
                    }
                }
                Log.Verbose("{methodName}: Finished sync of the Executables hierarchy.", "SyncExecutablesHierarchy");
            }
            catch (Exception e)
            {
                Log.Error("{methodName}: Error sync of the Executables hierarchy. Message: {error}.", "SyncExecutablesHierarchy", e.Message + (e.InnerException?.Message ?? string.Empty));
                throw;
            }
        }

        /// <summary>
        /// Connects an element to the category of its structure parent and keeps climbing. A
        /// "LIBEXECACH" parent gets its category found or created, the element is connected to it,
        /// and the method recurses with that folder and its category. A "LIBEXECROOT" parent
        /// connects the element to the root category. Any other parent type ends the walk with no
        /// connection. Errors are logged and rethrown.
        /// </summary>
        private void SynchronizeExecutableParent(string executableId, Element executableElement, JsonStructure jsonStructure, ExternalSystemDataSolMan systemData)
        {
            try
            {
                if (executableElement == null || string.IsNullOrWhiteSpace(executableId))
                    return;

                jsonStructure.GetParentNode(executableId, out var grandParentNode, out var parentNode);
                if (parentNode.SectionNodeObjectType == "LIBEXECACH")
                {
                    if (!TryGetSolManElementFromSymbio(parentNode.SectionNodeId, "customSolmanid", "it", out var folderCategory, systemData))
                    {
                        // A new folder category is first connected to the first element of the
                        // facet's root hierarchy, when one exists. The recursive call below then
                        // connects it to the category of its own parent node.
                        folderCategory = CreateCategoryElement(parentNode.GetAttributeValue("DESCRIPTION"), "buildingBlock", parentNode.SectionNodeId, "customSolmanid", systemData);
                        var categoryGroupCollection = _symbioService.CreateOrUpdateElementAsync(new ElementCollection() { Elements = new List<Element>() { folderCategory } }, systemData.SymbioApiUrl, systemData.SymbioToken, "it", "Detail", systemData.MandatoryLanguages, "SynchronizeExecutableParent").Result;
                        folderCategory = GetElementFromElementCollection("customSolmanid", parentNode.SectionNodeId, categoryGroupCollection);

                        var rootHierarchy = CommonSymbioUtility.GetSymbioRootHierarchy("it", systemData, _symbioService);
                        var rootElement = rootHierarchy?.Elements?.FirstOrDefault();
                        if (rootElement != null)
                            ConnectElementsWithParentInSymbio(new List<Element>() { folderCategory }, rootElement, "it", systemData);
                    }
                    ConnectElementsWithParentInSymbio(new List<Element>() { executableElement }, folderCategory, "it", systemData);
                    SynchronizeExecutableParent(parentNode.SectionNodeId, folderCategory, jsonStructure, systemData);
                }
                else if (parentNode.SectionNodeObjectType == "LIBEXECROOT")
                {
                    var rootCategoryElement = GetOrCreateRootCategoryElement("SAP Executables", "buildingBlock", "it", "executablesRoot", systemData);
                    ConnectElementsWithParentInSymbio(new List<Element>() { executableElement }, rootCategoryElement, "it", systemData);
                }
            }
            catch (Exception e)
            {
                Log.Error("{methodName}: Error synchronizing executables hierarchy. ExecutableId = {id}. Error message: {err}.", "SynchronizeExecutableParent", executableId, e.Message + e.InnerException?.Message);
                throw;
            }
        }
    }
}
