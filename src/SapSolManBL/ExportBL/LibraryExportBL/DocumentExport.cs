using System;
using System.Collections.Generic;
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
    /// SolMan documents (the nodes of a DOCUGRP or TESTGRP) as documents of the "knowledge" facet,
    /// identified by their SolMan document id in "customSolmandocumentid" and filed under the
    /// "SAP Documents" category. There is no library of documents: they are reached as the related
    /// elements of processes, process steps and process step originals.
    /// </summary>
    public class DocumentExport : SolManExportBl
    {
        private readonly IZFSpecificLogic _zfSpecificLogic;

        public DocumentExport(ISapSolManServiceWrapper solManServiceWrapper, ISymbioRestBL symbioService, IConfigStore configStore, ComplexCustomAttributeService complexCustomAttributeService,
            IZFSpecificLogic zfSpecificLogic) : base(solManServiceWrapper, symbioService, configStore, complexCustomAttributeService)
        {
            _zfSpecificLogic = zfSpecificLogic;
        }

        /// <summary>
        /// Replaces the relatedType list of the base element with the given documents. Except for a
        /// best practice task, the SolMan node of each document is noted as well (on the document
        /// for a task, on the base element otherwise), so a later sync to SolMan finds the node.
        /// An empty list leaves the base element as it is and gives an empty result.
        /// </summary>
        public override IEnumerable<Element> AddRelated(Element baseElement, string solManElementId, List<Element> relatedElements, ExternalSystemDataSolMan systemData, string relatedType, JsonStructure jsonStructure)
        {
            Log.Verbose("{methodName}: Started adding related documents. BaseElementID={id}.", "AddRelated", baseElement?.Id);
            try
            {
                if (baseElement == null || relatedElements == null || relatedElements.Count == 0)
                    return Enumerable.Empty<Element>();

                if (baseElement.Related.TryGetValue(relatedType, out var existingRelated))
                    existingRelated.Clear();
                else
                    baseElement.Related.Add(relatedType, new List<Element>());

                var documentNodes = GetGroupChildNodes(solManElementId, jsonStructure, SolManObjectTypes.DOCUGRP, SolManObjectTypes.TESTGRP);
                foreach (var document in relatedElements)
                {
                    baseElement.Related[relatedType].Add(PrepareElementForRelated(document));
                    if (baseElement.Type == SymbioElementTypes.BESTPRACTICETASK)
                        continue;

                    var documentId = document.GetAttributeValue<string>(SymbioAttributeTypes.CUSTOM_DOC_SOLMANDOCID);
                    var documentNode = documentNodes.FirstOrDefault(x => CommonSymbioUtility.GetSolManDocumentId(x) == documentId);
                    if (documentNode != null)
                        _complexCustomAttributeService.SolManToSymbioHandleLibraryElement(baseElement, document, documentNode);
                }

                Log.Verbose("{methodName}: Finished adding related documents. BaseElementID={id}.", "AddRelated", baseElement.Id);
                return relatedElements;
            }
            catch (Exception e)
            {
                Log.Error("{methodName}: Error adding related documents to element [id={id}]. Error message: {error}.", "AddRelated", baseElement?.Id, e.Message + e.InnerException?.Message);
                return Enumerable.Empty<Element>();
            }
        }

        /// <summary>
        /// Returns the document of the node with a flag that is true only when it already existed.
        /// An existing document whose SolMan data changed gets a new version first, since documents
        /// have no library sync of their own. A new one is filed under "SAP Documents".
        /// </summary>
        public override (Element, bool) GetOrCreate(string elementId, ExternalSystemDataSolMan systemData, JsonStructure jsonStructure)
        {
            Log.Verbose("{methodName}: Started getting or creating document. ElementID={id}.", "GetOrCreate", elementId);
            try
            {
                var documentNode = jsonStructure.SectionNodes.FirstOrDefault(x => x.SectionNodeId == elementId);
                if (documentNode == null)
                    return (null, false);

                var documentId = CommonSymbioUtility.GetSolManDocumentId(documentNode);
                if (TryGetSolManElementFromSymbio(documentId, SymbioAttributeTypes.CUSTOM_DOC_SOLMANDOCID, SymbioFacetNames.KNOWLEDGE, out var document, systemData))
                {
                    if (!CompareElementData(document, documentNode, systemData, out var updatedElement) && CreateNewVersionAndUpdateElement(updatedElement, SymbioFacetNames.KNOWLEDGE, systemData))
                        document = updatedElement;
                    return (document, true);
                }

                document = CreateDocument(documentNode, systemData, _zfSpecificLogic);

                Log.Verbose("{methodName}: Finished getting or creating document. ElementID={id}.", "GetOrCreate", elementId);
                return (document, false);
            }
            catch (Exception e)
            {
                Log.Error("{methodName}: Error getting or creating the document. ElementID={id}. Error message: {error}.", "GetOrCreate", elementId, e.Message + e.InnerException?.Message);
                throw;
            }
        }

        /// <summary>
        /// One selectable stereotype per SolMan document type, keyed by its id, which is the
        /// stereotype a document gets from its node's _SMD_DOCTYPE.
        /// </summary>
        public override IEnumerable<StereotypeModel> GetStereotypesForInsertion(ExternalSystemDataSolMan systemData, ILookup<string, StereotypeModel> symbioStereotypes)
        {
            Log.Verbose("GetStereotypesForInsertion: Creating document type Stereotypes started.");
            try
            {
                var documentTypes = _solManServiceWrapper.GetAllDocumentTypesAsync(systemData, _configStore).Result;
                var stereotypes = documentTypes.Select(x => CreateNewStereotypeElement("SolMan_" + x.DoctypeName, SymbioStereotypeTypes.DOCUMENTTYPE, x.DoctypeId, symbioStereotypes, systemData, false)).ToList();
                Log.Verbose("GetStereotypesForInsertion: Creating document type Stereotypes finished.");
                return stereotypes;
            }
            catch (Exception e)
            {
                Log.Error("GetStereotypesForInsertion: Creating document type Stereotypes failed. " + e.Message);
                throw;
            }
        }

        /// <summary>
        /// Rebuilds the document from the node (reading it from SolMan) and compares it with the
        /// stored one, which gives its Id and VersionId to the rebuilt element. It returns false when
        /// the data differs or a comparison is not possible.
        /// </summary>
        private bool CompareElementData(Element existingElement, SectionNode documentNode, ExternalSystemDataSolMan systemData, out Element updatedElement)
        {
            updatedElement = CommonSymbioUtility.CreateDocumentElement(documentNode, systemData, _solManServiceWrapper, _symbioService, _configStore, _zfSpecificLogic);
            if (updatedElement == null)
                return false;

            updatedElement.Id = existingElement.Id;
            updatedElement.VersionId = existingElement.VersionId;

            return updatedElement.Type.Equals(existingElement.Type)
                && updatedElement.Stereotype.Equals(existingElement.Stereotype)
                && CompareMandatoryLanguageNameAttribute(existingElement, updatedElement, systemData)
                && CompareMandatoryLanguageDescriptionAttribute(existingElement, updatedElement, systemData)
                && CompareLinks(SymbioAttributeTypes.LINKS, existingElement, updatedElement)
                && CompareRelated(SymbioRestRelatedTypes.OWNER, existingElement, updatedElement)
                && CompareRelated(SymbioRestRelatedTypes.AUTHOR, existingElement, updatedElement);
        }
    }
}
