/*
 * Builds SolMan document, weblink and test nodes in a JsonStructure export for a Symbio document
 * element attached to a parent element. AddCoronaElementToJsonStructure reads the full document
 * element from Symbio and settles its name, description, SolMan type and stereotype. It then calls
 * CreateDocument once per link attribute, or once with no link. CreateDocument creates the SolMan
 * document when no SolMan id is stored, writes the new id back to the document element, adds name,
 * group and document nodes, and returns the parent; the caller then saves the parent's node-id
 * attribute through SaveNewComplexAttribute. RemoveSymbioDeletedItemsFromSolman passes a parent's
 * guidelines and stored node ids to the complex attribute service and saves the value it returns.
 */
using Serilog;
using Symbio.Service.Core.Data;
using SolManConnector.SapSolManService;
using SolManConnector.SapSolManService.HelperServices;
using SolManConnector.SapSolManService.Model.SymbioExportStructure;
using SolManConnector.SapSolManService.SapSolManServiceWrapper;
using SolManConnector.SymbioServiceBL;
using SolManConnector.Utility;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SolManConnector.SapSolManBL.CoronaBL.CoronaElementsFactory
{
    public class DocumentCreator : ICoronaCreator
    {
        private readonly ComplexCustomAttributeService _complexCustomAttributeService;
        private readonly Symbio.Service.Core.ConfigStore.IConfigStore _configStore;
        private readonly ISapSolManServiceWrapper _solManService;
        private readonly ISymbioRestBL _symbioService;

        public DocumentCreator(ISymbioRestBL symbioService, Symbio.Service.Core.ConfigStore.IConfigStore configStore, ISapSolManServiceWrapper solManServiceWrapper, ComplexCustomAttributeService complexCustomAttributeService)
        {
            _symbioService = symbioService;
            _configStore = configStore;
            _solManService = solManServiceWrapper;
            _complexCustomAttributeService = complexCustomAttributeService;
        }

        public void AddCoronaElementToJsonStructure(JsonStructure jsonStructure, Element coronaParent, Element coronaElement, ExternalSystemDataSolMan systemData, string elementId)
        {
            Log.Verbose("{method}: Started adding document to json structure. ElementId = '{coronaId}'.", nameof(AddCoronaElementToJsonStructure), coronaElement.Id);
            try
            {
                // Attributes are read from this freshly fetched element, while coronaElement is
                // still the object that CreateDocument writes the new SolMan id onto.
                var documentElement = GetDocumentElement(coronaElement, systemData);

                var documentStereotype = documentElement.Stereotype;
                // Name and description are read in LCID 1033 (English, United States); the SolMan
                // type and id below are read in the invariant culture.
                var documentName = documentElement.GetAttributeValue<string>("name", 1033);

                // DocumentLinkCreator gives its link documents names starting with "[Symbio_link]
                // ", so this return skips them before any node is added.
                if (documentName?.StartsWith("[Symbio_link]") == true)
                    return; //don't sync links between documents in Symbio

                var documentDescription = documentElement.GetAttributeValue<string>("description", 1033);
                var documentSolManType = documentElement.GetAttributeValue<string>("customSolmandocumenttype", CultureInfo.InvariantCulture.LCID);
                //by Default set document type to Documents
                if (string.IsNullOrWhiteSpace(documentSolManType))
                {
                    // This default applies only when the attribute is blank, so an explicit type
                    // is kept even for TD1. For example, stereotype "TD1" with no type gives
                    // "TESTWEBLINK", which CreateDocument puts under the test group, while any
                    // other stereotype gives "KWOBJ" under the documentation group.
                    documentSolManType = "KWOBJ";
                    if (documentStereotype?.Equals("TD1") ?? false)
                        documentSolManType = "TESTWEBLINK";
                }

                var coronaSolManDocumentId = documentElement.GetAttributeValue<string>("customSolmandocumentid", CultureInfo.InvariantCulture.LCID);

                // This check runs after the TD1 test above, so it changes only the document type
                // id sent to SolMan and not the type choice. A null or empty stereotype, or one
                // not among SolMan's document types, becomes "0SAP_41".
                if (!StereotypeIsFromSolMan(documentStereotype, systemData))
                    documentStereotype = "0SAP_41";

                // The keys are matched exactly and case-sensitively.
                var singleAttributeValues = documentElement?.Attributes?.Where(x => x.Key.Equals("viewerLinks") ||
                x.Key.Equals("editorLinks") ||
                x.Key.Equals("links")).ToList();

                // With no link attributes, a single document is created with a null link, which
                // CreateDocument replaces with a "No URL" placeholder.
                if (singleAttributeValues == null || singleAttributeValues.Count == 0)
                {
                    //create document
                    var complexCoronaElement = CreateDocument(jsonStructure, coronaParent, coronaElement, systemData, elementId, null, documentStereotype, documentName, coronaSolManDocumentId, documentDescription, documentSolManType);
                    // The returned element is the parent, so the bestPracticeTask test applies to
                    // the parent's type. The node-id value is read from the parent after
                    // CreateDocument has run.
                    if (complexCoronaElement != null && complexCoronaElement.Type != "bestPracticeTask")
                        SaveNewComplexAttribute(complexCoronaElement, systemData, complexCoronaElement.GetAttributeValue<string>("customSolmandocumentnodesids", CultureInfo.InvariantCulture.LCID), "customSolmandocumentnodesids");
                }
                else
                {
                    // Each link attribute adds the document under the same node; only the first
                    // link of the first value of that attribute is used. A document without a
                    // SolMan id is created once, for the first link attribute, and the others
                    // reuse that id.
                    foreach (var attr in singleAttributeValues)
                    {
                        var attrValue = (Link[])attr.Value.Values.FirstOrDefault();
                        // An empty link array yields a null link, which is handled the same way as
                        // the no-link case.
                        var linkForCreation = attrValue.FirstOrDefault();
                        //create document
                        var complexCoronaElement = CreateDocument(jsonStructure, coronaParent, coronaElement, systemData, elementId, linkForCreation, documentStereotype, documentName, coronaSolManDocumentId, documentDescription, documentSolManType);
                        // The id is re-read from coronaElement, not documentElement, because
                        // CreateDocument writes a newly created id there. If the attribute is
                        // still unset, the previous value is kept.
                        coronaSolManDocumentId = coronaElement.GetAttributeValue<string>("customSolmandocumentid", CultureInfo.InvariantCulture.LCID) ?? coronaSolManDocumentId;
                        if (complexCoronaElement != null && complexCoronaElement?.Type != "bestPracticeTask")
                        {
                            var newComplexValue = complexCoronaElement.GetAttributeValue<string>("customSolmandocumentnodesids", CultureInfo.InvariantCulture.LCID);
                            SaveNewComplexAttribute(complexCoronaElement, systemData, newComplexValue, "customSolmandocumentnodesids");
                        }
                    }
                }

                Log.Verbose("{method}: Finished adding document to json structure. ElementId = '{coronaId}'.", nameof(AddCoronaElementToJsonStructure), coronaElement.Id);
            }
            catch (Exception ex)
            {
                // The exception is rethrown after logging. Nodes already added to jsonStructure
                // and elements already saved to Symbio stay as they are.
                Log.Error("{method}: Error. {msg}. Element = '{@corona}'.", nameof(AddCoronaElementToJsonStructure), ex.Message, coronaElement);
                throw;
            }
        }

        /// <summary>
        /// This is the same attribute name that CreateDocument and both saves use for the parent's
        /// node ids.
        /// </summary>
        public string GetNameOfComplexCustomAttribute()
        {
            return "customSolmandocumentnodesids";
        }

        public void RemoveSymbioDeletedItemsFromSolman(Element element, JsonStructure jsonStructure, ExternalSystemDataSolMan systemData, string customAttributeName)
        {
            // Does nothing when any of the three arguments is null.
            if (element != null && jsonStructure != null && systemData != null)
            {
                // The version id is used as the lookup key. When it converts to a blank string,
                // the element id is used instead.
                var elementKey = Convert.ToString(element.VersionId);
                if (string.IsNullOrWhiteSpace(elementKey))
                    elementKey = Convert.ToString(element.Id);
                element = _symbioService.GetElement(elementKey, "Processes", "Detail", systemData.SymbioApiUrl, systemData.SymbioToken, null);
                List<Element> attachedElements = null;
                var hasGuidelines = element?.Related?.TryGetValue("guidelines", out attachedElements);

                // When the related map or its "guidelines" entry is missing, an empty list is
                // used, so the service sees no attached elements.
                if (hasGuidelines != true || attachedElements == null)
                    attachedElements = new List<Element>();

                var attributeValue = element?.GetAttributeValue<string>(customAttributeName);
                if (string.IsNullOrWhiteSpace(attributeValue))
                {
                    //Fetch all, due to report sync, which does not come with guidelines
                    var elementId = element?.Type == "task" ? Convert.ToString(element?.CreationId) : Convert.ToString(element?.Id);
                    element = _symbioService.GetElement(elementId, "Processes", "Detail", systemData.SymbioApiUrl, systemData.SymbioToken, null);
                }
                attributeValue = element?.GetAttributeValue<string>(customAttributeName);
                // The service is called and its result saved only when the element has a non-blank
                // stored value.
                if (!string.IsNullOrWhiteSpace(attributeValue))
                {
                    var newComplexValue = _complexCustomAttributeService.SymbioToSolManUpdateElementAndMarkForDeletion(element, jsonStructure, attachedElements, attributeValue);
                    SaveNewComplexAttribute(element, systemData, newComplexValue, customAttributeName);
                }
            }
        }

        private string AddDocumentGroupNode(JsonStructure jsonStructure, string elementId)
        {
            // Registers a "Documentation" group node of type DOCUGRP under the element and returns
            // its id, which CreateDocument then passes to SetNodeStructure.
            var contentGrpId = IdentityManager.GetSolManIds(Convert.ToString(elementId), "DOCUMENT_GROUP", 22);
            jsonStructure.SetGroupNode(contentGrpId, "Documentation", "DOCUGRP", elementId);

            return contentGrpId;
        }

        private string AddTestGroupNode(JsonStructure jsonStructure, string elementId)
        {
            // Same as AddDocumentGroupNode, but for a "Test Cases" group of type TESTGRP.
            var contentTestGrpId = IdentityManager.GetSolManIds(Convert.ToString(elementId), "TEST_GRP", 22);
            jsonStructure.SetGroupNode(contentTestGrpId, "Test Cases", "TESTGRP", elementId);

            return contentTestGrpId;
        }

        /// <summary>
        /// The element parameter is the parent (coronaParent), and it is also the return value.
        /// Config values are read per tenant and waited on synchronously. legacyProcessSync is
        /// false when the setting is missing or not a boolean.
        /// </summary>
        private Element CreateDocument(JsonStructure jsonStructure, Element element, Element coronaElement, ExternalSystemDataSolMan systemData, string elementId, Link linkForCreation, string documentTypeId, string documentName, string solmanDocumentId, string documentDescription, string documentSolManType)
        {
            var csrfToken = _configStore.GetAsync("X-CSRF-Token_" + systemData.SymbioTenantId).Result;
            var cookies = _configStore.GetAsync("Cookies_" + systemData.SymbioTenantId).Result;
            bool.TryParse(_configStore.GetAsync("legacyProcessSync_" + systemData.SymbioTenantId).Result, out var legacyProcessSync);
            var documentCreated = false;

            // A missing name falls back to the link title and then to "Document". The placeholder
            // link then reuses that name.
            if (documentName == null)
                documentName = linkForCreation?.Title ?? "Document";
            if (linkForCreation == null)
                linkForCreation = new Link { Title = documentName, FullAddress = "No URL", Address = "No URL" };

            var documentId = solmanDocumentId;

            // A SolMan document is created only when no SolMan id is stored, and the language
            // defaults to "E". documentCreated controls the write-back at the end.
            if (string.IsNullOrWhiteSpace(solmanDocumentId))
            {
                var solmanLanguage = _configStore.GetAsync("solmanLanguage_" + systemData.SymbioTenantId).Result;
                if (string.IsNullOrWhiteSpace(solmanLanguage))
                    solmanLanguage = "E";
                documentId = _solManService.CreateDocument(systemData, csrfToken, cookies, _configStore, documentName, linkForCreation.FullAddress, documentTypeId, solmanLanguage);
                documentCreated = true;
            }
            // When the service returns no id, or the stereotype is null, nothing is added and null
            // is returned, so the caller skips its save.
            if (documentId == null || documentTypeId == null)
                return null;

            // The returned value is used as this document's node id: it is the key for the element
            // name, the document node and the structure link.
            var newComplexAttributeValue = _complexCustomAttributeService.SymbioToSolManAttachNewValue(element, coronaElement, "customSolmandocumentnodesids", documentSolManType);

            var elIdAttr = element.GetAttributeValue<string>("customSolmanid");
            // A stored SolMan id takes priority; otherwise the id is derived from the element id.
            if (string.IsNullOrWhiteSpace(elIdAttr))
                elementId = IdentityManager.GetSolManIds(elementId, "ELEMENT", 22);
            else
                elementId = elIdAttr;

            var parentId = elementId;
            // Finds the parent's existing section node by the resolved SolMan id; the result is
            // null when no such node exists.
            var parentNode = jsonStructure.SectionNodes.FirstOrDefault(n => n.SectionNodeId.Equals(parentId));
            var parentGrpId = string.Empty;

            var elementName = new ElementName(newComplexAttributeValue, documentName, "E");
            // Any other type adds no node and leaves parentGrpId empty. A document created in
            // SolMan for it still has its id written back below.
            switch (documentSolManType)
            {
                case "KWOBJ":
                case "KWWEBLINK":
                {
                    jsonStructure.ElementNameHolder.ElementNames.Add(elementName);
                    parentGrpId = AddDocumentGroupNode(jsonStructure, elementId);
                    jsonStructure.AddDocumentNode(newComplexAttributeValue, documentTypeId, documentId, documentName, documentDescription, documentSolManType);
                    break;
                }
                case "BESTPRACTICEDOCU":
                {
                    jsonStructure.ElementNameHolder.ElementNames.Add(elementName);
                    parentGrpId = AddDocumentGroupNode(jsonStructure, elementId);
                    jsonStructure.AddDocumentLinkNode(newComplexAttributeValue, documentName, linkForCreation.Address, documentSolManType, documentTypeId);
                    break;
                }

                case "TESTDOCUMENT":
                case "TESTWEBLINK":
                {
                    //If it's not a subprocess or an Operational procedure or a procedure element within a subprocess inside the process, in which we sync tests
                    //Other elements may be synced later even after Operational procedure
                    if ((!element.Type.Equals("subProcess") || (legacyProcessSync && element.Type.Equals("subProcess") && parentNode?.SectionNodeObjectType.Equals("PROC") == true))
                        && parentNode?.SectionNodeObjectType.Equals("FOLDER") == false)
                    {
                        jsonStructure.ElementNameHolder.ElementNames.Add(elementName);
                        parentGrpId = AddTestGroupNode(jsonStructure, elementId);
                        jsonStructure.AddTestLinkNode(newComplexAttributeValue, documentId, documentName, linkForCreation.Address, documentDescription, documentSolManType, documentTypeId);
                    }

                    break;
                }
            }

            // The document node is linked under its group only when a node id was obtained and a
            // group was added.
            if (!string.IsNullOrWhiteSpace(newComplexAttributeValue) && !string.IsNullOrWhiteSpace(parentGrpId))
                jsonStructure.SetNodeStructure(newComplexAttributeValue, parentGrpId);
            
            //Saving new documentId to corona
            if (documentCreated)
            {
                // Ownership is set to false and the new id is stored on the document element. The
                // element is saved to "knowledge" before returning, which is what lets later loop
                // passes reuse the id.
                coronaElement.SetAttributeValue("customSolmanownership", CultureInfo.InvariantCulture.LCID, false);
                coronaElement.SetAttributeValue("customSolmandocumentid", CultureInfo.InvariantCulture.LCID, documentId);
                _symbioService.CreateOrUpdateElementAsync(new ElementCollection
                {
                    Elements = new List<Element>() { coronaElement }
                }, systemData.SymbioApiUrl, systemData.SymbioToken, "knowledge", "Detail", systemData.MandatoryLanguages, nameof(CreateDocument)).Wait();
            }

            element?.Attributes.Remove("authorNote");
            return element;
        }

        /// <summary>
        /// Looks up the document by version id only, with no fallback to the element id.
        /// </summary>
        private Element GetDocumentElement(Element element, ExternalSystemDataSolMan systemData)
        {
            Log.Verbose("{method}: Started getting document element from Symbio. ElementId = '{id}'.", nameof(GetDocumentElement), element.Id);

            var key = Convert.ToString(element.VersionId);

            var symbioElement = _symbioService.GetDocumentElement(key, systemData.SymbioApiUrl, systemData.SymbioToken);

            Log.Verbose("{method}: Finished getting document element from Symbio. ElementId = '{id}'.", nameof(GetDocumentElement), element.Id);

            return symbioElement;
        }

        private void SaveNewComplexAttribute(Element element, ExternalSystemDataSolMan systemData, string newComplexAttributeValue, string customAttributeName)
        {
            // Only the identifiers and this one attribute are sent, so the element's other
            // attributes are not part of the update. The call blocks until the save completes.
            var newElement = new Element { Id = element.Id, Type = element.Type, CreationId = element.CreationId, VersionId = element.VersionId };
            newElement.SetAttributeValue(customAttributeName, CultureInfo.InvariantCulture.LCID, newComplexAttributeValue);
            _symbioService.CreateOrUpdateElementAsync(new ElementCollection
            {
                Elements = new List<Element>() { newElement }
            }, systemData.SymbioApiUrl, systemData.SymbioToken, "Processes", "Detail", systemData.MandatoryLanguages, nameof(SaveNewComplexAttribute)).Wait();
        }

        private bool StereotypeIsFromSolMan(string documentStereotype, ExternalSystemDataSolMan systemData)
        {
            // A null or empty stereotype returns false without calling SolMan. Otherwise the full
            // list of document types is fetched on each call and DoctypeId is matched exactly.
            if (string.IsNullOrEmpty(documentStereotype))
                return false;
            var documentTypes = _solManService.GetAllDocumentTypesAsync(systemData, _configStore).Result;
            return documentTypes.Any(x => x.DoctypeId.Equals(documentStereotype));
        }
    }
}
