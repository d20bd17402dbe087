/*
 * Holds the shared logic for exporting SolMan library objects into the platform, reached through
 * `_symbioService`, and for reading SolMan data through `_solManServiceWrapper`. The four virtual
 * entry points throw `NotSupportedException`, so a derived class per object type must supply them
 * and build on the protected helpers here. The main update path unlocks an element, writes it,
 * locks it again, releases it and then expires the previous version. The compare helpers decide
 * whether an update is needed. Every service call blocks on its task with `.Result` or `.Wait()`,
 * so the whole class runs synchronously.
 */
using HtmlAgilityPack;
using Refit;
using Serilog;
using SolManConnector.SapSolManService.HelperServices;
using SolManConnector.SapSolManService.Constants;
using SolManConnector.SapSolManService.Model;
using SolManConnector.SapSolManService.Model.SymbioExportStructure;
using SolManConnector.SapSolManService.SapSolManServiceWrapper;
using SolManConnector.SymbioServiceBL;
using SolManConnector.Utility;
using SolManConnector.ZFSpecificLogic;
using Symbio.Service.Core.ConfigStore;
using Symbio.Service.Core.Data;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;

namespace SolManConnector.SapSolManBL.ExportBL.LibraryExportBL
{
    /// <summary>
    /// Base for the type-specific exporters. Most helpers catch their own exceptions, log them and
    /// return null, false or true instead of throwing. Callers must check those values rather than
    /// rely on exceptions.
    /// </summary>
    public class SolManExportBl : ISolManExportBl
    {
        /// <summary>
        /// Some elements in SolMan have a character limit on the name attribute. If 
        /// the limit is exceeded, the name will be saved as empty.
        /// All element attribute name limits are currently 81 characters.
        /// </summary>
        private const int NAME_LENGTH_LIMIT = 81;
        protected readonly ComplexCustomAttributeService _complexCustomAttributeService;
        protected readonly IConfigStore _configStore;
        /// <summary>
        /// Used to read SolMan data, here the logical component groups and the SolMan side of
        /// document creation.
        /// </summary>
        protected readonly ISapSolManServiceWrapper _solManServiceWrapper;
        /// <summary>
        /// Gateway to the platform for every create, update, state change and lookup in this class.
        /// </summary>
        protected readonly ISymbioRestBL _symbioService;

        /// <summary>
        /// All four services are stored as given, with no null checks. A null service only fails
        /// when a method first uses it.
        /// </summary>
        public SolManExportBl(ISapSolManServiceWrapper solManServiceWrapper, ISymbioRestBL symbioService,
            IConfigStore configStore, ComplexCustomAttributeService complexCustomAttributeService)
        {
            _solManServiceWrapper = solManServiceWrapper;
            _configStore = configStore;
            _symbioService = symbioService;
            _complexCustomAttributeService = complexCustomAttributeService;
        }

        /// <summary>
        /// Leaves every service field null. An instance built this way can only run members that
        /// touch no service, or overrides that replace them.
        /// </summary>
        public SolManExportBl()
        {
            // Used for testing purposes.
        }

        /// <summary>
        /// Must be overridden. The base version throws because linking related elements depends on
        /// the concrete library object type.
        /// </summary>
        public virtual IEnumerable<Element> AddRelated(Element baseElement, string solManElementId, List<Element> relatedElements,
            ExternalSystemDataSolMan systemData, string relatedType, JsonStructure jsonStructure)
        {
            throw new NotSupportedException("AddRelated: Use the implementation suited for the concrete SolMan library object type.");
        }

        /// <summary>
        /// Must be overridden. The returned flag tells callers whether the element was found or had
        /// to be created.
        /// </summary>
        public virtual (Element element, bool existed) GetOrCreate(string elementId, ExternalSystemDataSolMan systemData, JsonStructure jsonStructure)
        {
            throw new NotSupportedException("GetOrCreate: Use the implementation suited for the concrete SolMan library object type.");
        }

        public virtual List<string> GetRelatedIdsFromSolmanStructure(string baseStructureNodeId, JsonStructure jsonStructure, string type)
        {
            throw new NotSupportedException("GetRelatedIdsFromSolmanStructure: Use the implementation suited for the concrete SolMan library object type.");
        }

        /// <summary>
        /// Must be overridden. It is the per-type sync entry point over the whole `JsonStructure`.
        /// </summary>
        public virtual bool SyncLibraryElements(JsonStructure jsonStructure, ExternalSystemDataSolMan systemData)
        {
            throw new NotSupportedException("SyncLibraryElements: Use the implementation suited for the concrete SolMan library object type.");
        }

        /// <summary>
        /// Asks the platform for a new version of `versionId` and blocks until it arrives. It
        /// returns the first element of the result, or null when the result is null or empty or the
        /// call throws. Callers read null as "no new version was made".
        /// </summary>
        public Element CreateNewVersion(string versionId, ExternalSystemDataSolMan systemData)
        {
            try
            {
                ElementCollection elementColl = _symbioService.CreateNewVersionAsync(versionId,
                    systemData.SymbioApiUrl, systemData.SymbioToken).Result;

                // `?.Count > 0` is false for a null collection, so a missing response also gives
                // null.
                if (elementColl?.Count > 0)
                    return elementColl.Elements.FirstOrDefault();
                else
                    return null;
            }
            catch (Exception ex)
            {
                Log.Warning("{method}: Unable to create a new version of element with Version ID: {versionId}. Error: {msg}", nameof(CreateNewVersion), versionId, ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns false only when `element` or `systemData` is null. Once past those checks it
        /// returns true even if the unlock, update, lock, release or expire step fails. Each later
        /// step runs only when the step before it reported success.
        /// </summary>
        public bool CreateNewVersionAndUpdateElement(Element element, string facetName, ExternalSystemDataSolMan systemData)
        {
            if (element == null) return false;
            if (systemData == null) return false;
            
            // The snapshot is taken before `VersionId` is overwritten further down, so it still
            // names the version that was current before this call.
            Element expireElement = PrepareElementToExpire(element); // preparation of element to expire, if new version of element could be created
            var newElement = CreateNewVersion(Convert.ToString(element.VersionId), systemData);
            if (newElement == null)
            {
                // With no new version, expiring the snapshot would expire the very version about
                // to be released. The code instead looks up the last released version by the
                // element's "id" attribute in the "it" facet and expires that one, if found.
                expireElement = null; // release only and not expire, because no new version created. otherwise errors occur
                bool getElementFromSymbio = TryGetCurrentlyReleasedSolmanElementFromSymbio(element.GetAttributeValue<string>("id"), "id",
                    "it", out Element relatedExecutableElementFromSymbio, systemData);
                if (getElementFromSymbio)
                {
                    // the currently released element in symbio is expired later instead of current element
                    expireElement = PrepareElementToExpire(relatedExecutableElementFromSymbio);
                }
            }
            // replace ids with the latest version for update
            if (newElement != null)
            {
                // From here on `element` addresses the new version. The read-only switches, the
                // update and the release all act on it.
                element.VersionId = newElement.VersionId;
                element.State = newElement.State;
            }
            // The element is made writable first, then updated, then set read-only again, then
            // released. The old version is expired only after the release succeeds, so a failed
            // release never leaves the element with no released version.
            var isWriteable = SetElementReadOnlyValue(systemData, element, false);
            if (isWriteable)
            {
                UpdateElement(element, systemData, facetName);
                var isReadOnly = SetElementReadOnlyValue(systemData, element, true);
                if (isReadOnly)
                {
                    if (ReleaseElement(element, systemData))
                        if (expireElement != null)
                            ExpireElement(expireElement, systemData);
                }
            }

            return true;
        }

        /// <summary>
        /// Moves the element to the "expired" state and returns the service's success flag. It
        /// blocks on the call.
        /// </summary>
        public bool ExpireElement(Element element, ExternalSystemDataSolMan systemData)
        {
            return _symbioService.ChangeElementStateAsync("expired", element, systemData).Result;

        }

        /// <summary>
        /// Default: no stereotypes to insert. Exporters that bring their own stereotypes override
        /// this.
        /// </summary>
        public virtual IEnumerable<StereotypeModel> GetStereotypesForInsertion(ExternalSystemDataSolMan systemData, ILookup<string, StereotypeModel> symbioStereotypes)
        {
            return new List<StereotypeModel>();
        }

        /// <summary>
        /// Moves the element to the "released" state and returns the service's success flag. It
        /// blocks on the call.
        /// </summary>
        public bool ReleaseElement(Element element, ExternalSystemDataSolMan systemData)
        {
            return _symbioService.ChangeElementStateAsync("released", element, systemData).Result;
        }

        /// <summary>
        /// Sends one element as a one-item collection in the "Detail" view, for the mandatory
        /// languages. It returns the element picked from the response by the "id" attribute.
        /// Because the collection helper returns the first element of a collection with one or
        /// fewer items, a single-element response is returned without its id being checked.
        /// </summary>
        public Element UpdateElement(Element element, ExternalSystemDataSolMan systemData, string facetName)
        {
            var elementCollUpdate = new ElementCollection { Elements = new List<Element> { element } };

            // The serialization only feeds a verbose log line. If it fails, that is logged and the
            // update still goes ahead.
            try
            {
                var json = Newtonsoft.Json.JsonConvert.SerializeObject(element);
                Log.Verbose("{method}: Updated element: {json}", nameof(UpdateElement), json);
            }
            catch (Exception)
            {
                Log.Verbose("{method}: Error serializing updated element.", nameof(UpdateElement));
            }

            var updatedCollection = _symbioService.CreateOrUpdateElementAsync(
                elementCollUpdate, systemData.SymbioApiUrl, systemData.SymbioToken, facetName, "Detail", systemData.MandatoryLanguages, nameof(UpdateElement)).Result;

            return GetElementFromElementCollection("id", element.VersionId.ToString(), updatedCollection);
        }

        /// <summary>
        /// Sends a reduced copy holding only the identity fields, `SetReadOnly = true` and the
        /// `Related` entries. Other attributes of `element` are not sent. Any failure is logged as
        /// an error and swallowed.
        /// </summary>
        public void UpdateElementIDsAndSetReadOnly(Element element, ExternalSystemDataSolMan systemData, string facetName)
        {
            try
            {
                Element elementKeepRelated = new Element()
                {
                    Id = element.Id,
                    Type = element.Type,
                    VersionId = element.VersionId,
                    CreationId = element.CreationId,
                    SetReadOnly = true,
                };
                foreach (var item in element.Related)
                {
                    elementKeepRelated.Related.Add(item.Key, item.Value);
                }
                UpdateElement(elementKeepRelated, systemData, facetName);
            }
            catch (Exception ex)
            {
                Log.Error("{method}: Error saving element as read-only and with related elements. Error message: {err}.", nameof(UpdateElementIDsAndSetReadOnly), ex.Message);
            }
        }

        /// <summary>
        /// Reads the first value of the source node's "LOGCOMPID" attribute and finds the
        /// application with that "id" in `symbioApplications`. It then adds an identity-only
        /// reference to it under `nameOfRelated`. It does nothing when the attribute is missing or
        /// no application is found. With a one-element collection, that element is taken without
        /// its id being checked.
        /// </summary>
        protected void AttachExistingLogicalComponentGroupToSymbioElement(Element symbioElement,
            SectionNode elementSectionNode, ElementCollection symbioApplications,
            string nameOfRelated)
        {
            var localId = elementSectionNode.SectionNodeAttributes.Find(x => x.AttributeType == "LOGCOMPID")?.Values?.FirstOrDefault()?.ToString();
            if (string.IsNullOrEmpty(localId)) return;
            var symbioApp = GetElementFromElementCollection("id", localId, symbioApplications);
            if (symbioApp == null) return;
            var preparedApp = PrepareElementForRelated(symbioApp);
            symbioElement.Related?.Add(nameOfRelated, new List<Element> { preparedApp });
        }

        /// <summary>
        /// Returns true when the links count as equal. Both null is equal. Different counts differ.
        /// Otherwise every updated address must occur among the existing ones. The check is
        /// containment only: existing [A, B] against updated [A, A] passes, while existing [A, A]
        /// against updated [A, B] fails on B.
        /// </summary>
        protected bool CompareLinks(string linkAttr, Element existingElement, Element updatedElement)
        {
            try
            {
                Link[] existingLink = existingElement.GetAttributeValue<Link[]>(linkAttr, CultureInfo.InvariantCulture.LCID);
                List<Link> updateElementLink = updatedElement.GetAttributeValue<List<Link>>(linkAttr, CultureInfo.InvariantCulture.LCID);

                // The existing value is read as an array and the updated one as a list, both in
                // the invariant culture.
                if (existingLink == null && updateElementLink == null)
                    return true;

                if (existingLink != null && updateElementLink != null)
                {
                    if (existingLink.Length != updateElementLink.Count)
                    {
                        Log.Verbose("{method}: Document links are different. Existing links count: {existingLinks} ** Updated links count: {updatedLinks}", nameof(CompareLinks), existingLink.Length, updateElementLink.Count);
                        return false;
                    }
                    foreach (var ul in updateElementLink)
                    {
                        bool compareMatch = false;
                        foreach (var el in existingLink)
                        {
                            if (el.Address.Equals(ul.Address))
                            {
                                compareMatch = true;
                            }
                        }
                        if (!compareMatch)
                        {
                            Log.Verbose("{method}: Document links are different. Updated link: {updatedLink}", nameof(CompareLinks), ul);
                            return false;
                        }
                    }
                    return true;
                }
                else
                {
                    Log.Verbose("{method}: Document links are different.", nameof(CompareLinks));
                    // The two one-sided cases differ on purpose. Links present only in the update
                    // count as a change (false). Links present only on the existing element are
                    // treated as equal (true).
                    if (existingLink == null)
                    {
                        Log.Verbose("{method}: Document links are different. Existing links are null.", nameof(CompareLinks));
                    }
                    else
                    {
                        Log.Verbose("{method}: Document links are different. Updated links are null.", nameof(CompareLinks));
                        return true;
                    }
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Any exception during comparison counts as "no difference", so a broken link
                // attribute never triggers an update by itself.
                Log.Warning("{method}: Unable to compare document links! Ignored for comparison. Symbio document ID: {id}. Error: {err}", nameof(CompareLinks), existingElement?.VersionId, ex.Message + ex.InnerException?.Message);
                return true;
            }
        }

        /// <summary>
        /// Compares the description in each mandatory language. The existing value is HTML-decoded
        /// first, then both are reduced to plain text. So an existing
        /// "&amp;lt;p&amp;gt;Hi&amp;lt;/p&amp;gt;" decodes to "&lt;p&gt;Hi&lt;/p&gt;" and becomes
        /// "Hi", equal to an updated "&lt;p&gt;Hi&lt;/p&gt;". A value present on one side only
        /// counts as different.
        /// </summary>
        protected bool CompareMandatoryLanguageDescriptionAttribute(Element existingElement, Element updatedElement, ExternalSystemDataSolMan systemData)
        {
            foreach (var lang in systemData.MandatoryLanguages)
            {
                try
                {
                    string existingDescription = WebUtility.HtmlDecode(existingElement.GetAttributeValue<string>("description", lang));
                    string updatedDescription = updatedElement.GetAttributeValue<string>("description", lang);

                    if (existingDescription == null && updatedDescription == null)
                    {
                        continue;
                    }
                    if (existingDescription != null && updatedDescription != null)
                    {
                        existingDescription = ParseDescriptionAttribute(existingDescription);
                        updatedDescription = ParseDescriptionAttribute(updatedDescription);

                        if (existingDescription != updatedDescription)
                            return false;
                    }
                    else
                    {
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    // An exception in any language returns true at once, so the languages after it
                    // are not compared.
                    Log.Warning("{method}: Unable to compare element descriptions. Error message: {msg}", nameof(CompareMandatoryLanguageDescriptionAttribute), ex.Message + ex.InnerException?.Message);
                    return true;
                }
            }

            return true;
        }

        /// <summary>
        /// Compares names per mandatory language as exact, case-sensitive strings, with no
        /// decoding. A name missing on both sides is skipped. A name missing on one side counts as
        /// a change.
        /// </summary>
        protected bool CompareMandatoryLanguageNameAttribute(Element existingElement, Element updatedElement, ExternalSystemDataSolMan systemData)
        {            
            foreach (var lang in systemData.MandatoryLanguages)
            {
                try
                {
                    string existingName = existingElement.GetAttributeValue<string>("name", lang);
                    string updatedName = updatedElement.GetAttributeValue<string>("name", lang);

                    if (existingName == null && updatedName == null)
                    {
                        continue;
                    }
                    if (existingName != null && updatedName != null)
                    {
                        if (existingName != updatedName)
                        {
                            Log.Verbose("{method}: Element names are different. Existing element name: '{oldName}' ** Updated element name: '{newName}'", nameof(CompareMandatoryLanguageNameAttribute), existingName, updatedName);
                            return false;
                        }
                    }
                    else
                    {
                        Log.Verbose("{method}: Element names are different. Existing element name: '{oldName}' ** Updated element name: '{newName}'", nameof(CompareMandatoryLanguageNameAttribute), existingName, updatedName);
                        return false;
                    }

                }
                catch (Exception ex)
                {
                    // As with descriptions, an exception ends the loop and reports the names as
                    // equal.
                    Log.Warning("{method}: Unable to compare element names. Error message: {msgs}", nameof(CompareMandatoryLanguageNameAttribute), ex.Message + ex.InnerException?.Message);
                    return true;
                }
            }

            return true;
        }
        
        /// <summary>
        /// Unlike the link comparison, a missing `relatedType` entry on either side, even on both,
        /// counts as different. With equal counts, every updated related `Id` must occur on the
        /// existing side. Duplicate ids are checked by containment only, as in `CompareLinks`.
        /// </summary>
        protected bool CompareRelated(string relatedType, Element existingElement, Element updatedElement)
        {

            bool hasUpdatedElementRelations = updatedElement.Related.TryGetValue(relatedType, out List<Element> updatedElementRelated);
            bool hasExistingElementRelations = existingElement.Related.TryGetValue(relatedType, out List<Element> existingElementRelated);

            if (!hasUpdatedElementRelations || !hasExistingElementRelations)
            {
                Log.Verbose("{method}: Element related ({type}) are different. Existing has related: {executableElementRelated} ** Updated has related: {updatedElementRelated}", nameof(CompareRelated), relatedType, hasExistingElementRelations, hasUpdatedElementRelations);
                return false;
            }

            if (existingElementRelated.Count != updatedElementRelated.Count)
            {
                Log.Verbose("{method}: Element related ({type}) are different. Existing related count: {executableElementRelated} ** Updated related count: {updatedElementRelated}", nameof(CompareRelated), relatedType, existingElementRelated.Count, updatedElementRelated.Count);
                return false;
            }
            else
            {
                foreach (var u in updatedElementRelated)
                {
                    bool compareMatch = false;
                    foreach (var e in existingElementRelated)
                    {
                        if (u.Id.Equals(e.Id))
                        {
                            compareMatch = true;
                        }
                    }
                    if (!compareMatch)
                    {
                        Log.Verbose("{method}: Element related are different. Updated link: {updatedLink}", nameof(CompareRelated), u.Id);
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Builds an identity-only copy of the parent with identity-only copies of the children in
        /// `Children`, and sends it in the "tree" view so the platform links them in the hierarchy.
        /// It does nothing for no children, a null parent or a blank facet. Errors are logged and
        /// swallowed.
        /// </summary>
        protected void ConnectElementsWithParentInSymbio(List<Element> childElements, Element parentElement, string facetName,
            ExternalSystemDataSolMan systemData)
        {
            try
            {
                if ((childElements == null || !childElements.Any()) || parentElement == null) return;
                if (string.IsNullOrWhiteSpace(facetName)) return;

                var updateParentElement = new Element { Id = parentElement.Id, Type = parentElement.Type, VersionId = parentElement.VersionId, CreationId = parentElement.CreationId };
                foreach (var child in childElements)
                {
                    var updateChildElement = new Element { Id = child.Id, Type = child.Type, VersionId = child.VersionId, CreationId = child.CreationId };
                    updateParentElement.Children.Add(updateChildElement);
                }

                _symbioService.CreateOrUpdateElementAsync(new ElementCollection { Elements = new List<Element> { updateParentElement } }, systemData.SymbioApiUrl, systemData.SymbioToken, facetName, "tree", systemData.MandatoryLanguages, nameof(ConnectElementsWithParentInSymbio)).Wait();
            }
            catch (Exception ex)
            {
                Log.Error("{method}: Error connecting children elements to parent element {parentId}. Error message: {error}.", nameof(ConnectElementsWithParentInSymbio), parentElement?.Id, ex.Message + (ex.InnerException?.Message ?? string.Empty));
            }
        }

        /// <summary>
        /// Builds a read-only category element locally without saving it. The name is set for every
        /// mandatory language. `sectionNodeId` is stored under `idAttribute` in the invariant
        /// culture only when an attribute name is given. Returns null on error.
        /// </summary>
        protected Element CreateCategoryElement(string name, string elementType, string sectionNodeId, string idAttribute, ExternalSystemDataSolMan systemData)
        {
            try
            {
                Element element = new Element
                {
                    Type = elementType,
                    SetReadOnly = true
                };
                CommonSymbioUtility.SetNameForEveryMandatoryLanguage(name, systemData, element);
                if (!string.IsNullOrWhiteSpace(idAttribute)) element.SetAttributeValue(idAttribute, CultureInfo.InvariantCulture.LCID, sectionNodeId);

                return element;
            }
            catch (Exception ex)
            {
                Log.Error("{method}: Error: Creating category failed. {msg}", nameof(CreateCategoryElement), ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Builds a read-only stereotype named only in `DefaultDataCulture`, with `stereotypeId` as
        /// its external id. Unlike most helpers here it rethrows after logging.
        /// </summary>
        protected StereotypeModel CreateNewStereotypeElement(string stereotypeName, string stereotypeType, string stereotypeId, ILookup<string, StereotypeModel> symbioStereotypes,
            ExternalSystemDataSolMan systemData, bool isNotSelectable)
        {
            Log.Verbose("{method}: Creating {name} Stereotype started.", nameof(CreateNewStereotypeElement), stereotypeName);

            try
            {
                if (symbioStereotypes == null) return null;

                StereotypeModel newStereotypeElement = new StereotypeModel
                {
                    Type = stereotypeType,
                    IsNotSelectable = isNotSelectable,
                    SetReadOnly = true
                };

                // Indexing an `ILookup` with a missing key yields an empty sequence. So an unknown
                // `stereotypeId` leaves `Id` unset and the stereotype is treated as new, while a
                // known one reuses the existing id.
                var element = symbioStereotypes[stereotypeId].FirstOrDefault();
                if (element != null)
                    newStereotypeElement.Id = element.Id;

                newStereotypeElement.Names.Add(systemData.DefaultDataCulture, stereotypeName);
                newStereotypeElement.ExternalId = stereotypeId;

                Log.Verbose("{method}: Creating {name} Stereotype finished.", nameof(CreateNewStereotypeElement), stereotypeName);
                return newStereotypeElement;
            }
            catch (Exception ex)
            {
                Log.Error("{method}: Creating Role Stereotype failed. {msg}", nameof(CreateNewStereotypeElement), ex.Message);
                throw;
            }
        }

        /// <summary>
        /// With zero or one element it returns that element, or null, without comparing ids. With
        /// more, it matches `idAttribute` in the invariant culture. If `getLastVersion` is set, it
        /// takes the highest float "version": among 1.0, 2.0 and 2.1 it picks 2.1, and on a tie the
        /// first one found.
        /// </summary>
        protected Element GetElementFromElementCollection(string idAttribute, string id, ElementCollection elementColl, bool getLastVersion = false)
        {
            Element element = null;

            if (elementColl?.Count > 1)
            {
                if (getLastVersion)
                {
                    List<Element> relevantElements = elementColl?.Elements?.Where(x => x.GetAttributeValue<string>(idAttribute, CultureInfo.InvariantCulture.LCID) == id).ToList();
                    if (relevantElements?.Count > 0)
                    {
                        float maxVersion = relevantElements.Max(e => e.GetAttributeValue<float>("version"));
                        element = relevantElements.Find(e => e.GetAttributeValue<float>("version") == maxVersion);
                    }
                }
                else
                {
                    element = elementColl.Elements.FirstOrDefault(x => x.GetAttributeValue<string>(idAttribute, CultureInfo.InvariantCulture.LCID) == id);
                }
            }
            else
            {
                element = elementColl?.Elements?.FirstOrDefault();
            }

            return element;
        }

        /// <summary>
        /// The nodes in the groups of the given types under a node, e.g. the document nodes in the
        /// DOCUGRP of a process step.
        /// </summary>
        protected List<SectionNode> GetGroupChildNodes(string nodeId, JsonStructure jsonStructure, params string[] groupTypes)
        {
            // A blank `nodeId`, or a node with no entry in `SectionStructures`, gives an empty
            // list. The ids are collected into a set, so a node reached through several group
            // types is listed once, in `SectionNodes` order.
            if (string.IsNullOrWhiteSpace(nodeId) || !jsonStructure.SectionStructures.TryGetValue(nodeId, out var childrenIds))
                return new List<SectionNode>();

            var groupChildrenIds = groupTypes.SelectMany(groupType => jsonStructure.GetRelatedGroupChildrenIds(childrenIds, groupType)).ToHashSet();
            return jsonStructure.SectionNodes.Where(x => groupChildrenIds.Contains(x.SectionNodeId)).ToList();
        }

        protected Element GetLastReleasedVersionFromElementCollection(string idAttribute, string id, ElementCollection elementColl)
        {
            Element element = null;

            // Only an element with the id that is released or in effect counts. With one element
            // in the collection, that element is returned if it passes this filter, so an element
            // that is only in process is never taken for the released version.
            if (elementColl?.Count > 1)
            {
                List<Element> relevantElements = elementColl?.Elements?.Where(x => x.GetAttributeValue<string>(idAttribute, CultureInfo.InvariantCulture.LCID) == id && (x.State == "released" || x.State == "inEffect")).ToList();
                if (relevantElements?.Count > 0)
                {
                    // The highest released version is truncated and then matched as the string
                    // "{n}.0". For released 1.0, 2.0 and 2.1 this takes the highest, 2.1,
                    // truncates it to 2 and returns the element whose version reads "2.0". If no
                    // element has exactly that text, the result is null.
                    float version = (float)Math.Truncate(relevantElements.Max(e => e.GetAttributeValue<float>("version")));
                    element = relevantElements.Find(e => e.GetAttributeValue<string>("version") == $"{version}.0");
                }
            }
            else
            {
                element = elementColl?.Elements?.FirstOrDefault(x => x.GetAttributeValue<string>(idAttribute, CultureInfo.InvariantCulture.LCID) == id && (x.State == "released" || x.State == "inEffect"));
            }

            return element;
        }

        /// <summary>
        /// Returns false when the response, its root or its items are null or empty. The out value
        /// is still assigned in that case and may be a non-null root with no items.
        /// </summary>
        protected bool GetLogicalComponentGroupFromSolMan(ExternalSystemDataSolMan systemData, out LogicalComponentGroupSetRoot logicalComponentGroupSetRoot)
        {
            logicalComponentGroupSetRoot = _solManServiceWrapper.GetAllLogicalComponentGroupsAsync(systemData, _configStore)?.Result;
            if (logicalComponentGroupSetRoot?.root?.items == null || logicalComponentGroupSetRoot.root.items.Length == 0)
                return false;

            return true;
        }

        /// <summary>
        /// The root category id is kept in the config store under `configStoreName + "_" +
        /// SymbioTenantId`, one per tenant. On first use it creates the category, hangs it under
        /// the platform root and stores the id. Later calls load the stored id. Either way it
        /// returns the element read in the "tree" view. Returns null on any failure.
        /// </summary>
        protected Element GetOrCreateRootCategoryElement(string name, string elementType, string facetName, string configStoreName, ExternalSystemDataSolMan systemData)
        {
            try
            {
                Element symbioElement;
                string solmanRootCategoryId = _configStore.GetAsync(configStoreName + "_" + systemData.SymbioTenantId)?.Result;
                if (string.IsNullOrWhiteSpace(solmanRootCategoryId))
                {
                    // Create root Category, connect to Symbio root and save the id
                    Element rootCategoryElement = CommonSymbioUtility.CreateCategoryElement(name, elementType, null, null, systemData);
                    ElementCollection elementCollUpdate = new ElementCollection { Elements = new List<Element> { rootCategoryElement } };

                    rootCategoryElement = _symbioService.CreateOrUpdateElementAsync(elementCollUpdate, systemData.SymbioApiUrl, systemData.SymbioToken,
                        facetName, "Detail", systemData.MandatoryLanguages, nameof(GetOrCreateRootCategoryElement)).Result
                        ?.Elements?.FirstOrDefault();
                    if (rootCategoryElement == null)
                    {
                        Log.Error("{method}: Creating root category failed.", nameof(GetOrCreateRootCategoryElement));
                        return null;
                    }

                    AddRootCategoryToRootElement(rootCategoryElement, facetName, systemData);

                    // save the id for further use
                    _configStore.AddOrUpdateAsync(configStoreName + "_" + systemData.SymbioTenantId, Convert.ToString(rootCategoryElement.Id)).Wait();

                    symbioElement = _symbioService.GetElement(Convert.ToString(rootCategoryElement.Id), facetName, "tree",
                       systemData.SymbioApiUrl, systemData.SymbioToken);
                }
                else
                {
                    symbioElement = _symbioService.GetElement(solmanRootCategoryId, facetName, "tree",
                       systemData.SymbioApiUrl, systemData.SymbioToken);
                }
                // Applied to both paths, so a new and an existing root category come back in the
                // same shape.
                CommonSymbioUtility.RemoveUnnecessaryAttributes(symbioElement);

                return symbioElement;
            }
            catch (Exception ex)
            {
                Log.Error("{method}: Create root category failed. {msg}", nameof(GetOrCreateRootCategoryElement), ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns a list with at most one id: the first "LOGCOMPID" value of the node. It is empty
        /// when the node or the value is missing.
        /// </summary>
        protected List<string> GetRelatedApplicationId(string baseStructureNodeId, JsonStructure jsonStructure)
        {
            List<string> relatedIds = new List<string>();
            var baseStructureNode = jsonStructure.SectionNodes.FirstOrDefault(x => x.SectionNodeId.Equals(baseStructureNodeId));
            if (baseStructureNode == null) return relatedIds;

            var localId = baseStructureNode.SectionNodeAttributes.Find(x => x.AttributeType == "LOGCOMPID")?.Values?.FirstOrDefault()?.ToString();
            if (string.IsNullOrEmpty(localId)) return relatedIds;
            
            relatedIds.Add(localId);
            return relatedIds;
        }

        /// <summary>
        /// Parses (HTML) documents from SolMan for Symbio storage.
        /// </summary>
        /// <param name="htmlDescription">HTML description received from SolMan</param>
        /// <returns></returns>
        protected string ParseDescriptionAttribute(string htmlDescription)
        {
            try
            {
                HtmlDocument doc = new HtmlDocument();

                doc.LoadHtml(htmlDescription);

                return doc.DocumentNode.InnerText;
            }
            catch (Exception ex)
            {
                Log.Warning("{method}: Unable to parse HTML description attribute. Description: {htmlDescription}. Error message: {msgs}.", nameof(ParseDescriptionAttribute), htmlDescription, ex.Message + ex.InnerException?.Message);
                throw;
            }
        }

        /// <summary>
        /// Copies only the four identity fields. Related and child references only need to identify
        /// the element, not carry its attributes.
        /// </summary>
        protected Element PrepareElementForRelated(Element relatedElement)
        {
            return new Element { Id = relatedElement.Id, Type = relatedElement.Type, VersionId = relatedElement.VersionId, CreationId = relatedElement.CreationId };
        }

        /// <summary>
        /// Creates the platform document of a SolMan document node and files it under "SAP
        /// Documents"; null when it could not be made.
        /// </summary>
        protected Element CreateDocument(SectionNode documentNode, ExternalSystemDataSolMan systemData, IZFSpecificLogic zfSpecificLogic)
        {
            // Returns null without calling the platform when no document element could be built
            // for the node.
            var document = CommonSymbioUtility.CreateDocumentElement(documentNode, systemData, _solManServiceWrapper, _symbioService, _configStore, zfSpecificLogic);
            if (document == null)
                return null;

            var createdCollection = _symbioService.CreateOrUpdateElementAsync(new ElementCollection() { Elements = new List<Element>() { document } }, systemData.SymbioApiUrl, systemData.SymbioToken, SymbioFacetNames.KNOWLEDGE, SymbioFacetViewNames.DETAIL, systemData.MandatoryLanguages, nameof(CreateDocument)).Result;
            // The saved document is found again by its SolMan document id. It is filed in the
            // category only when that lookup succeeds.
            document = GetElementFromElementCollection(SymbioAttributeTypes.CUSTOM_DOC_SOLMANDOCID, CommonSymbioUtility.GetSolManDocumentId(documentNode), createdCollection);
            if (document != null)
                CommonSymbioUtility.AddDocumentToCategory(SymbioDocumentDefaultNames.SAPDOCUMENTS, document, systemData, _configStore, _symbioService);
            return document;
        }

        /// <summary>
        /// Releases each element in turn and ignores the individual results. Null or empty input
        /// does nothing.
        /// </summary>
        protected void ReleaseElements(List<Element> elements, ExternalSystemDataSolMan systemData)
        {
            if (elements == null || !elements.Any()) return;
            foreach (var item in elements)
            {
                ReleaseElement(item, systemData);
            }
        }
        
        protected bool SetElementReadOnlyValue(ExternalSystemDataSolMan systemData, Element element, bool value)
        {
            // Targets `VersionId` when set, otherwise `Id`, so the flag lands on a specific
            // version. The update always goes through the "it" facet, whatever facet the element
            // came from.
            var versionId = element.VersionId ?? element.Id;
            Element updateElementRO = new Element
            {
                Id = versionId,
                Type = element.Type,
                SetReadOnly = value,
            };

            Element setReadOnlyElement = UpdateElement(updateElementRO, systemData, "it");
            // Success means the update returned an element. That comes from `UpdateElement`, which
            // takes the first element of a one-item response.
            return setReadOnlyElement != null;
        }

        /// <summary>
        /// Queries the facet with the filter "{idAttribute} -eq '{sectionNodeId}'". It keeps only
        /// released or in-effect versions and picks the last released one through
        /// `GetLastReleasedVersionFromElementCollection`. Returns false with a null element when
        /// none is found or the call throws.
        /// </summary>
        protected bool TryGetCurrentlyReleasedSolmanElementFromSymbio(string sectionNodeId, string idAttribute, string facetName, out Element element, ExternalSystemDataSolMan systemData)
        {
            try
            {
                ElementCollection elementCollection = _symbioService.GetElements(systemData.SymbioApiUrl, systemData.SymbioToken, facetName, "Detail", null, $"{idAttribute} -eq '{sectionNodeId}'");
      
                element = GetLastReleasedVersionFromElementCollection(idAttribute, sectionNodeId, elementCollection);
                return element != null;
            }
            catch (Exception ex)
            {
                element = null;
                Log.Error("{method}: Error getting SolMan element from Symbio. SolManID={id} . Error message: {error}.", nameof(TryGetSolManElementFromSymbio), sectionNodeId, ex.Message + ex.InnerException?.Message);
                return false;
            }
        }

        /// <summary>
        /// Uses the same filter as above but ignores the state and takes the highest "version". It
        /// can therefore return an in-process draft, unlike the released-only lookup.
        /// </summary>
        protected bool TryGetSolManElementFromSymbio(string sectionNodeId, string idAttribute, string facetName, out Element element, ExternalSystemDataSolMan systemData)
        {
            try
            {
                ElementCollection elementCollection = _symbioService.GetElements(systemData.SymbioApiUrl, systemData.SymbioToken, facetName, "Detail", null, $"{idAttribute} -eq '{sectionNodeId}'");

                element = GetElementFromElementCollection(idAttribute, sectionNodeId, elementCollection, true);
                return element != null;
            }
            catch (Exception ex)
            {
                element = null;
                Log.Error("{method}: Error getting SolMan element from Symbio. SolManID={id} . Error message: {error}.", nameof(TryGetSolManElementFromSymbio), sectionNodeId, ex.Message + ex.InnerException?.Message);
                return false;
            }
        }

        /// <summary>
        /// Fetches the platform root hierarchy of the facet, appends the new category to the first
        /// root's children, and sends the whole root back in the "tree" view. Success means the
        /// response holds at least one element. Errors are logged and give false.
        /// </summary>
        private bool AddRootCategoryToRootElement(Element rootElement, string facetName, ExternalSystemDataSolMan systemData)
        {
            try
            {
                var symbioRootElement = CommonSymbioUtility.GetSymbioRootHierarchy(facetName, systemData, _symbioService);
                CommonSymbioUtility.RemoveUnnecessaryAttributes(rootElement);

                symbioRootElement?.Elements?.FirstOrDefault()?.Children?.Add(rootElement);
                var result = _symbioService.CreateOrUpdateElementAsync(symbioRootElement, systemData.SymbioApiUrl, systemData.SymbioToken,
                    facetName, "tree", systemData.MandatoryLanguages, nameof(AddRootCategoryToRootElement)).Result;

                return result?.Count > 0;
            }
            catch (Exception ex)
            {
                Log.Error("{method}: Connecting root category to Symbio architecture root failed. {msg}", nameof(AddRootCategoryToRootElement), ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Keeps the identity, `State` and the "state1" attribute of the element as it is now, so
        /// the later expire call targets this exact version even after the original object is
        /// changed.
        /// </summary>
        private Element PrepareElementToExpire(Element element)
        {
            var expireElement = new Element { Id = element.Id, VersionId = element.VersionId, Type = element.Type, State = element.State };
            expireElement.SetAttributeValue("state1", CultureInfo.InvariantCulture.LCID, element.GetAttributeValue<string>("state1"));
            return expireElement;
        }
    }
}
