using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Serilog;
using SolManConnector.SapSolManService.Constants;
using SolManConnector.SapSolManService.HelperServices;
using SolManConnector.SapSolManService.Model.SymbioExportStructure;
using SolManConnector.SapSolManService.SapSolManServiceWrapper;
using SolManConnector.SymbioServiceBL;
using SolManConnector.Utility;
using SolManConnector.ZFSpecificLogic;
using Symbio.Service.Core.ConfigStore;
using Symbio.Service.Core.Data;

namespace SolManConnector.SapSolManBL.ExportBL.LibraryExportBL
{
    /// <summary>
    /// Process step originals (PROCSTEP nodes of the process step library) as best practice tasks
    /// of the "bestPracticeTasks" facet, identified by their "id" attribute. The library folders
    /// become best practice task categories, nested as the folders are, with the folder id in
    /// "id" and the id of the folder's process steps group in "customGroupid", as the import to
    /// SolMan reads them back.
    /// </summary>
    public class ProcessStepOriginalExport : SolManExportBl
    {
        private readonly IZFSpecificLogic _zfSpecificLogic;

        public ProcessStepOriginalExport(ISapSolManServiceWrapper solManServiceWrapper, ISymbioRestBL symbioService, IConfigStore configStore, ComplexCustomAttributeService complexCustomAttributeService,
            IZFSpecificLogic zfSpecificLogic) : base(solManServiceWrapper, symbioService, configStore, complexCustomAttributeService)
        {
            _zfSpecificLogic = zfSpecificLogic;
        }

        /// <summary>
        /// Returns the element together with a flag that is true only when the element already
        /// existed. A new element is placed under its folder category, which is created if missing.
        /// </summary>
        public override (Element, bool) GetOrCreate(string elementId, ExternalSystemDataSolMan systemData, JsonStructure jsonStructure)
        {
            Log.Verbose("{methodName}: Started getting or creating process step original. ElementID={id}.", "GetOrCreate", elementId);
            try
            {
                var processStepNode = jsonStructure.SectionNodes.FirstOrDefault(x => x.SectionNodeId == elementId);
                if (processStepNode == null)
                    return (null, false);

                if (TryGetSolManElementFromSymbio(elementId, SymbioAttributeTypes.ID, SymbioFacetNames.BEST_PRACTICE_TASKS, out var processStepOriginal, systemData))
                    return (processStepOriginal, true);

                processStepOriginal = CreateProcessStepOriginalElement(processStepNode, systemData);
                var createdCollection = _symbioService.CreateOrUpdateElementAsync(new ElementCollection() { Elements = new List<Element>() { processStepOriginal } }, systemData.SymbioApiUrl, systemData.SymbioToken, SymbioFacetNames.BEST_PRACTICE_TASKS, SymbioFacetViewNames.DETAIL, systemData.MandatoryLanguages, "GetOrCreate").Result;
                processStepOriginal = GetElementFromElementCollection(SymbioAttributeTypes.ID, elementId, createdCollection);
                SynchronizeProcessStepOriginalParent(elementId, processStepOriginal, jsonStructure, systemData);

                Log.Verbose("{methodName}: Finished getting or creating process step original. ElementID={id}.", "GetOrCreate", elementId);
                return (processStepOriginal, false);
            }
            catch (Exception e)
            {
                Log.Error("{methodName}: Error getting or creating the process step original. ElementID={id}. Error message: {error}.", "GetOrCreate", elementId, e.Message + e.InnerException?.Message);
                throw;
            }
        }

        /// <summary>
        /// The related ids of a process step original, a process step reference or a process, by
        /// the type the facade asks for: "system" gives the LOGCOMPID of the node, "applicationService"
        /// the executables its EXECGRP references, "knowledgeStructureDocument" the document nodes of
        /// its DOCUGRP and TESTGRP. An empty list is returned for any other type and on any error.
        /// </summary>
        public override List<string> GetRelatedIdsFromSolmanStructure(string baseStructureNodeId, JsonStructure jsonStructure, string type)
        {
            try
            {
                switch (type)
                {
                    case SymbioElementTypes.APPLICATION:
                        return GetRelatedApplicationId(baseStructureNodeId, jsonStructure);
                    case SymbioElementTypes.APPLICATIONSERVICE:
                        return GetGroupChildNodes(baseStructureNodeId, jsonStructure, SolManObjectTypes.EXECGRP)
                            .Select(x => x.SectionNodeReference).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().ToList();
                    case SymbioElementTypes.KNOWLEDGEDOCUMENT:
                        return GetGroupChildNodes(baseStructureNodeId, jsonStructure, SolManObjectTypes.DOCUGRP, SolManObjectTypes.TESTGRP)
                            .Select(x => x.SectionNodeId).ToList();
                    default:
                        return new List<string>();
                }
            }
            catch (Exception e)
            {
                Log.Error("{methodName}: Error getting related ids ({type}) of node {id}. Error message: {error}.", "GetRelatedIdsFromSolmanStructure", type, baseStructureNodeId, e.Message);
                return new List<string>();
            }
        }

        public override IEnumerable<StereotypeModel> GetStereotypesForInsertion(ExternalSystemDataSolMan systemData, ILookup<string, StereotypeModel> symbioStereotypes)
        {
            Log.Verbose("GetStereotypesForInsertion: Creating process step original Stereotype started.");
            try
            {
                var stereotype = CreateNewStereotypeElement("SAP Process Step Original", SymbioStereotypeTypes.SAPBESTPRACTICETASKTYPE, SymbioStereotypeTypes.SAPBESTPRACTICETASK, symbioStereotypes, systemData, true);
                Log.Verbose("GetStereotypesForInsertion: Creating process step original Stereotype finished.");
                return new List<StereotypeModel> { stereotype };
            }
            catch (Exception e)
            {
                Log.Error("GetStereotypesForInsertion: Creating process step original Stereotype failed. " + e.Message);
                throw;
            }
        }

        /// <summary>
        /// Entry point for the process step library: walks it from the LIBPROCSTEPROOT node, whose
        /// category is the facet's root. It returns false on missing input or any failure, and true
        /// once the walk has completed.
        /// </summary>
        public override bool SyncLibraryElements(JsonStructure jsonStructure, ExternalSystemDataSolMan systemData)
        {
            Log.Information("*** SYNCHRONIZATION OF PROCESS STEP ORIGINALS HAS STARTED ***");

            if (systemData == null || jsonStructure == null)
                return false;

            try
            {
                var rootElement = CommonSymbioUtility.GetSymbioRootHierarchy(SymbioFacetNames.BEST_PRACTICE_TASKS, systemData, _symbioService)?.Elements?.FirstOrDefault();
                var libraryRootNodeId = jsonStructure.SectionNodes.FirstOrDefault(x => x.SectionNodeObjectType == SolManObjectTypes.LIBPROCSTEPROOT)?.SectionNodeId;
                if (rootElement == null || string.IsNullOrWhiteSpace(libraryRootNodeId))
                    return false;

                // Both facets are loaded once with only name and id; they serve as the lookup
                // cache of the whole walk, the "it" facet for the related groups and executables.
                var processStepFacetElements = _symbioService.GetElements(systemData.SymbioApiUrl, systemData.SymbioToken, SymbioFacetNames.BEST_PRACTICE_TASKS, SymbioFacetViewNames.DETAIL, new string[] { SymbioAttributeTypes.NAME, SymbioAttributeTypes.ID }, null);
                var itFacetElements = _symbioService.GetElements(systemData.SymbioApiUrl, systemData.SymbioToken, SymbioFacetNames.IT, SymbioFacetViewNames.DETAIL, new string[] { SymbioAttributeTypes.NAME, SymbioAttributeTypes.ID }, null);
                SyncProcessStepsFolder(libraryRootNodeId, rootElement, processStepFacetElements, itFacetElements, jsonStructure, systemData);

                Log.Information("*** SYNCHRONIZATION OF PROCESS STEP ORIGINALS HAS FINISHED ***");
                return true;
            }
            catch (Exception e)
            {
                Log.Error("*** SYNCHRONIZATION OF PROCESS STEP ORIGINALS HAS FAILED *** \n {methodName}: Error: {error}.", "SyncLibraryElements", e.Message + (e.InnerException?.Message ?? string.Empty));
                return false;
            }
        }

        /// <summary>
        /// Links the existing logical component group and executables and the documents of the node
        /// to a new process step original, under the keys the facade uses for them; a document the
        /// platform does not hold yet is created and released.
        /// </summary>
        private void AttachExistingRelatedElements(Element processStepOriginal, SectionNode processStepNode, ElementCollection itFacetElements, JsonStructure jsonStructure, ExternalSystemDataSolMan systemData)
        {
            AttachExistingLogicalComponentGroupToSymbioElement(processStepOriginal, processStepNode, itFacetElements, SymbioRestRelatedTypes.SYSTEMS);

            var executables = GetRelatedIdsFromSolmanStructure(processStepNode.SectionNodeId, jsonStructure, SymbioElementTypes.APPLICATIONSERVICE)
                .Select(id => FindBySolManId(itFacetElements, id)).Where(x => x != null).Select(PrepareElementForRelated).ToList();
            if (executables.Count > 0)
                processStepOriginal.Related.Add(SymbioRestRelatedTypes.TRANSACTIONS, executables);

            var documents = new List<Element>();
            foreach (var documentNode in GetGroupChildNodes(processStepNode.SectionNodeId, jsonStructure, SolManObjectTypes.DOCUGRP, SolManObjectTypes.TESTGRP))
            {
                if (!TryGetSolManElementFromSymbio(CommonSymbioUtility.GetSolManDocumentId(documentNode), SymbioAttributeTypes.CUSTOM_DOC_SOLMANDOCID, SymbioFacetNames.KNOWLEDGE, out var document, systemData)
                    && (document = CreateDocument(documentNode, systemData, _zfSpecificLogic)) != null)
                    ReleaseElement(document, systemData);
                if (document != null)
                    documents.Add(PrepareElementForRelated(document));
            }
            if (documents.Count > 0)
                processStepOriginal.Related.Add(SymbioRestRelatedTypes.NONLOCALGUIDELINES, documents);
        }

        /// <summary>
        /// Rebuilds the element from the node and compares it with the stored one. The rebuilt
        /// element gets the stored Id and VersionId, so an update targets the existing element. It
        /// returns false when the data differs or a comparison is not possible.
        /// </summary>
        private bool CompareElementData(SectionNode processStepNode, ExternalSystemDataSolMan systemData, out Element updatedElement)
        {
            updatedElement = null;
            if (!TryGetSolManElementFromSymbio(processStepNode.SectionNodeId, SymbioAttributeTypes.ID, SymbioFacetNames.BEST_PRACTICE_TASKS, out var existingElement, systemData))
                return false;

            updatedElement = CreateProcessStepOriginalElement(processStepNode, systemData);
            updatedElement.Id = existingElement.Id;
            updatedElement.VersionId = existingElement.VersionId;

            return updatedElement.Type.Equals(existingElement.Type)
                && updatedElement.Stereotype.Equals(existingElement.Stereotype)
                && processStepNode.SectionNodeId.Equals(existingElement.GetAttributeValue<string>(SymbioAttributeTypes.ID, CultureInfo.InvariantCulture.LCID))
                && CompareMandatoryLanguageNameAttribute(existingElement, updatedElement, systemData)
                && CompareMandatoryLanguageDescriptionAttribute(existingElement, updatedElement, systemData)
                && CompareRelated(SymbioRestRelatedTypes.OWNER, existingElement, updatedElement)
                && CompareRelated(SymbioRestRelatedTypes.AUTHOR, existingElement, updatedElement);
        }

        /// <summary>
        /// Creates the category of a library folder (not yet linked to a parent).
        /// </summary>
        private Element CreateProcessStepCategory(SectionNode folderNode, JsonStructure jsonStructure, ExternalSystemDataSolMan systemData)
        {
            var category = CreateCategoryElement(folderNode.GetAttributeValue(SolManAttributeTypes.DESCRIPTION), SymbioElementTypes.BESTPRACTICETASKCATEGORY, folderNode.SectionNodeId, SymbioAttributeTypes.ID, systemData);
            var processStepGroupId = jsonStructure.SectionStructures.TryGetValue(folderNode.SectionNodeId, out var childIds)
                ? jsonStructure.SectionNodes.FirstOrDefault(x => childIds.Contains(x.SectionNodeId) && x.SectionNodeObjectType == SolManObjectTypes.PROCSTEPGRP)?.SectionNodeId
                : null;
            if (!string.IsNullOrWhiteSpace(processStepGroupId))
                category.SetAttributeValue(SymbioAttributeTypes.BEST_PRACTICE_TASK_GROUP_ID, CultureInfo.InvariantCulture.LCID, processStepGroupId);

            var createdCollection = _symbioService.CreateOrUpdateElementAsync(new ElementCollection() { Elements = new List<Element>() { category } }, systemData.SymbioApiUrl, systemData.SymbioToken, SymbioFacetNames.BEST_PRACTICE_TASKS, SymbioFacetViewNames.DETAIL, systemData.MandatoryLanguages, "CreateProcessStepCategory").Result;
            return GetElementFromElementCollection(SymbioAttributeTypes.ID, folderNode.SectionNodeId, createdCollection);
        }

        /// <summary>
        /// Builds an unsaved best practice task from a PROCSTEP node: name from DESCRIPTION,
        /// description from MEMO, the node id in "id", the token proxy as author and the node's
        /// team member (or the token proxy) as owner.
        /// </summary>
        private Element CreateProcessStepOriginalElement(SectionNode processStepNode, ExternalSystemDataSolMan systemData)
        {
            var processStepOriginal = new Element
            {
                Type = SymbioElementTypes.BESTPRACTICETASK,
                Stereotype = SymbioStereotypeTypes.SAPBESTPRACTICETASK
            };

            CommonSymbioUtility.SetNameForEveryMandatoryLanguage(processStepNode.GetAttributeValue(SolManAttributeTypes.DESCRIPTION), systemData, processStepOriginal);
            var description = processStepNode.GetAttributeValue(SolManAttributeTypes.MEMO);
            if (!string.IsNullOrWhiteSpace(description))
            {
                foreach (var language in systemData.MandatoryLanguages)
                    processStepOriginal.SetAttributeValue(SymbioAttributeTypes.DESCRIPTION, language, description.ToHtmlDecoded());
            }
            processStepOriginal.SetAttributeValue(SymbioAttributeTypes.ID, CultureInfo.InvariantCulture.LCID, processStepNode.SectionNodeId);

            processStepOriginal.Related.Add(SymbioRestRelatedTypes.AUTHOR, new List<Element>() { _symbioService.GetSymbioTokenProxy(systemData) });
            CommonSymbioUtility.AddResponsibleUser(_symbioService, processStepOriginal, systemData, processStepNode);

            return processStepOriginal;
        }

        private Element FindBySolManId(ElementCollection elements, string solManId)
        {
            return elements?.Elements?.FirstOrDefault(x => x.GetAttributeValue<string>(SymbioAttributeTypes.ID) == solManId);
        }

        /// <summary>
        /// Mirrors one folder (or the library root) under its category: subfolders become
        /// categories and are walked, new process step originals of the folder are created in one
        /// batch, linked to the category and released, and changed ones get a new version.
        /// </summary>
        private void SyncProcessStepsFolder(string folderNodeId, Element folderCategory, ElementCollection processStepFacetElements, ElementCollection itFacetElements, JsonStructure jsonStructure, ExternalSystemDataSolMan systemData)
        {
            Log.Verbose("{methodName}: Start synchronizing process steps folder. FolderNodeId: {id}.", "SyncProcessStepsFolder", folderNodeId);
            if (!jsonStructure.SectionStructures.TryGetValue(folderNodeId, out var groupIds))
                return;

            var newElements = new List<Element>();
            var childIds = groupIds.SelectMany(groupId => jsonStructure.SectionStructures.TryGetValue(groupId, out var ids) ? ids : new HashSet<string>()).ToHashSet();
            foreach (var childNode in jsonStructure.SectionNodes.Where(x => childIds.Contains(x.SectionNodeId)).ToList())
            {
                // Errors are logged per child, so one broken subtree does not stop the folder.
                try
                {
                    if (childNode.SectionNodeObjectType == SolManObjectTypes.LIBPROCSTEPACHFOLDER)
                    {
                        var category = FindBySolManId(processStepFacetElements, childNode.SectionNodeId);
                        if (category == null)
                        {
                            category = CreateProcessStepCategory(childNode, jsonStructure, systemData);
                            ConnectElementsWithParentInSymbio(new List<Element>() { category }, folderCategory, SymbioFacetNames.BEST_PRACTICE_TASKS, systemData);
                        }
                        if (category != null)
                            SyncProcessStepsFolder(childNode.SectionNodeId, category, processStepFacetElements, itFacetElements, jsonStructure, systemData);
                    }
                    else if (childNode.SectionNodeObjectType == SolManObjectTypes.PROCSTEP)
                    {
                        if (FindBySolManId(processStepFacetElements, childNode.SectionNodeId) == null)
                        {
                            var processStepOriginal = CreateProcessStepOriginalElement(childNode, systemData);
                            processStepOriginal.SetReadOnly = true;
                            AttachExistingRelatedElements(processStepOriginal, childNode, itFacetElements, jsonStructure, systemData);
                            newElements.Add(processStepOriginal);
                        }
                        else if (!CompareElementData(childNode, systemData, out var updatedElement))
                        {
                            CreateNewVersionAndUpdateElement(updatedElement, SymbioFacetNames.BEST_PRACTICE_TASKS, systemData);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("{methodName}: Error synchronizing node {id}. Error message: {error}.", "SyncProcessStepsFolder", childNode.SectionNodeId, ex.Message + ex.InnerException?.Message);
                }
            }

            if (newElements.Count > 0)
            {
                var createdCollection = _symbioService.CreateOrUpdateElementAsync(new ElementCollection() { Elements = newElements }, systemData.SymbioApiUrl, systemData.SymbioToken, SymbioFacetNames.BEST_PRACTICE_TASKS, SymbioFacetViewNames.DETAIL, systemData.MandatoryLanguages, "SyncProcessStepsFolder").Result;
                ConnectElementsWithParentInSymbio(createdCollection?.Elements, folderCategory, SymbioFacetNames.BEST_PRACTICE_TASKS, systemData);
                ReleaseElements(createdCollection?.Elements, systemData);
            }
        }

        /// <summary>
        /// Walks up the library from a single node: under a LIBPROCSTEPACHFOLDER the element is
        /// linked to the folder's category (created when missing) and the walk goes on with the
        /// folder; under the LIBPROCSTEPROOT it is linked to the facet's root.
        /// </summary>
        private void SynchronizeProcessStepOriginalParent(string nodeId, Element element, JsonStructure jsonStructure, ExternalSystemDataSolMan systemData)
        {
            if (element == null || string.IsNullOrWhiteSpace(nodeId))
                return;

            jsonStructure.GetParentNode(nodeId, out _, out var parentNode);
            if (parentNode?.SectionNodeObjectType == SolManObjectTypes.LIBPROCSTEPACHFOLDER)
            {
                if (!TryGetSolManElementFromSymbio(parentNode.SectionNodeId, SymbioAttributeTypes.ID, SymbioFacetNames.BEST_PRACTICE_TASKS, out var folderCategory, systemData))
                    folderCategory = CreateProcessStepCategory(parentNode, jsonStructure, systemData);

                ConnectElementsWithParentInSymbio(new List<Element>() { element }, folderCategory, SymbioFacetNames.BEST_PRACTICE_TASKS, systemData);
                SynchronizeProcessStepOriginalParent(parentNode.SectionNodeId, folderCategory, jsonStructure, systemData);
            }
            else if (parentNode?.SectionNodeObjectType == SolManObjectTypes.LIBPROCSTEPROOT)
            {
                var rootElement = CommonSymbioUtility.GetSymbioRootHierarchy(SymbioFacetNames.BEST_PRACTICE_TASKS, systemData, _symbioService)?.Elements?.FirstOrDefault();
                ConnectElementsWithParentInSymbio(new List<Element>() { element }, rootElement, SymbioFacetNames.BEST_PRACTICE_TASKS, systemData);
            }
        }
    }
}
