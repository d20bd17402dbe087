/*
 * Static helpers that turn SolMan section nodes into Symbio elements and hook them into Symbio
 * facet trees. AddDocumentToCategory first asks GetOrCreateRootCategoryElement for a root
 * category. That method reads the category id from the config store, or creates the category,
 * attaches it under the facet's tree root through AddRootCategoryToRootElement and stores the new
 * id. ConnectElementsWithParentInSymbio then sends the parent together with its children, copying
 * only their identity fields. CreateDocumentElement builds a read-only knowledge document element
 * with per-language names, a link, SolMan marker attributes, an author and an owner. Asynchronous
 * service calls are blocked on with Result or Wait, and most failures are logged and returned as
 * null or false rather than thrown.
 */
using Serilog;
using SolManConnector.SapSolManBL;
using SolManConnector.SapSolManService.Model.SymbioExportStructure;
using SolManConnector.SapSolManService.SapSolManServiceWrapper;
using SolManConnector.SymbioServiceBL;
using SolManConnector.ZFSpecificLogic;
using Symbio.Service.Core.ConfigStore;
using Symbio.Service.Core.Data;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SolManConnector.SapSolManService.HelperServices
{
    public static class CommonSymbioUtility
    {
        /// <summary>
        /// Names longer than this are cut to their first 81 characters in
        /// SetNameForEveryMandatoryLanguage.
        /// </summary>
        private const int NAME_LENGTH_LIMIT = 81;

        /// <summary>
        /// Create a category in Symbio UI with the given name.
        /// </summary>
        /// <param name="categoryName">Category name</param>
        /// <param name="documentDetails">Document details.</param>
        /// <param name="systemData">System data</param>
        /// <param name="configStore">Configuration store</param>
        /// <param name="symbioService">Symbio service</param>
        /// <returns>Success</returns>
        public static bool AddDocumentToCategory(string categoryName, Element documentDetails, ExternalSystemDataSolMan systemData, IConfigStore configStore, ISymbioRestBL symbioService)
        {
            // A null root category is passed on as the parent, so the connect step returns false,
            // and so does this method.
            Element rootElement = GetOrCreateRootCategoryElement(categoryName, "knowledgeStructureCategory", "knowledge", "documentCategory", systemData, configStore, symbioService);
            // The single document becomes the only child, so one call links the document under the
            // category in the "knowledge" facet.
            return ConnectElementsWithParentInSymbio(new List<Element>() { documentDetails }, rootElement, "knowledge", systemData, symbioService);
        }

        /// <summary>
        /// Add a userId from sapSolman to the symbioElement
        /// </summary>
        /// <param name="symbioService"></param>
        /// <param name="symbioElement"></param>
        /// <param name="systemData"></param>
        /// <param name="sectionNode"></param>
        public static void AddResponsibleUser(ISymbioRestBL symbioService, Element symbioElement, ExternalSystemDataSolMan systemData, SectionNode sectionNode) => AddResponsibleUser(symbioService, symbioElement, systemData, sectionNode.GetAttributeValue("TEAMMEMBERID"));

        /// <summary>
        /// Add a userId from sapSolman to the symbioElement
        /// </summary>
        /// <param name="symbioService"></param>
        /// <param name="symbioElement"></param>
        /// <param name="systemData"></param>
        /// <param name="teamMemberId"></param>
        public static void AddResponsibleUser(ISymbioRestBL symbioService, Element symbioElement, ExternalSystemDataSolMan systemData, string teamMemberId)
        {
            // A looked-up user becomes owner only if its roleArchitect attribute is true;
            // otherwise the token proxy set below stays owner.
            var role = "architect";
            // Default owner is the proxy user for the Symbio token. It is kept when no team member
            // id is given or when the lookup fails the role check.
            var owner = symbioService.GetSymbioTokenProxy(systemData);

            if (teamMemberId != null)
            {
                // SolMan ids carry leading zeros, e.g. "0000012345" becomes "12345". An all-zero
                // id such as "0000" trims to "" and is set to "0".
                // CommonUtility.AddResponsibleUser pads the value back to 10 digits in the other
                // direction.
                teamMemberId = teamMemberId.TrimStart('0');
                if (string.IsNullOrEmpty(teamMemberId))
                    teamMemberId = "0";
                // Single quotes are doubled so the value stays inside the quoted filter literal,
                // e.g. O'Hara becomes O''Hara. Only the first returned user is used.
                var elements = symbioService.GetElements(systemData.SymbioApiUrl, systemData.SymbioToken, "users", "Detail", null, $"customSapuserid -eq '{teamMemberId.Replace("'", "''")}'");
                var user = elements?.Elements?.FirstOrDefault();
                // IsInRole returns false for a null user, so a user that was not found also ends
                // up in the warning branch.
                if (IsInRole(user, role))
                    owner = user;
                else
                    Log.Logger.Warning("User for team member id {teamMemberId} could not be retrieved from Symbio.", teamMemberId);
            }

            // The proxy itself may be null; in that case Related is left untouched.
            if (owner == null)
                return;

            // Any existing owner entry is removed before adding, so the element ends with exactly
            // one owner entry that holds only the id and type of the chosen user.
            symbioElement.Related.Remove("owner");
            symbioElement.Related.Add("owner", new List<Element>() { new Element() { Id = owner.Id, Type = owner.Type } });
        }

        /// <summary>
        /// Adds category element as child to root element and updates the element.
        /// </summary>
        /// <param name="rootElement">Root element</param>
        /// <param name="facetName">Facet name</param>
        /// <param name="systemData">System data</param>
        /// <param name="symbioService">Symbio service</param>
        /// <returns>Success</returns>
        public static bool AddRootCategoryToRootElement(Element rootElement, string facetName, ExternalSystemDataSolMan systemData, ISymbioRestBL symbioService)
        {
            // Exceptions, including those raised through the blocking Result below, are logged and
            // reported as false.
            try
            {
                // The whole tree of the facet is fetched, and its first element is treated as the
                // architecture root.
                ElementCollection rootElementColl = GetSymbioRootHierarchy(facetName, systemData, symbioService);
                // This mutates the caller's element: every attribute except name and state1 is
                // dropped before the element is sent as part of the tree.
                RemoveUnnecessaryAttributes(rootElement);

                // Without a hierarchy nothing is sent and the category counts as not attached.
                if (rootElementColl is null || rootElementColl.Elements is null)
                    return false;
                // If the collection is empty or the root has no Children list, nothing is added,
                // yet the update below is still sent. The result then depends only on the returned
                // count.
                rootElementColl.Elements.FirstOrDefault()?.Children?.Add(rootElement);

                // The full root collection is written back in the "tree" view, with the new child
                // added under the first root.
                ElementCollection result = symbioService.CreateOrUpdateElementAsync(rootElementColl, systemData.SymbioApiUrl, systemData.SymbioToken, facetName, "tree", systemData.MandatoryLanguages, nameof(AddRootCategoryToRootElement)).Result;
                // A null or empty result counts as failure.
                return result?.Count > 0;
            }
            catch (Exception ex)
            {
                Log.Error("{method}: Connecting root category to Symbio architecture root failed. {msg}", nameof(AddRootCategoryToRootElement), ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Attach a list of Elements as children to another element.
        /// Facet name MUST be set in the Root element.
        /// The facet will be used for the communication and mapping between Symbio and SolMan.
        /// </summary>
        public static bool ConnectElementsWithParentInSymbio(List<Element> childElements, Element parentElement, string facetName, ExternalSystemDataSolMan systemData, ISymbioRestBL symbioService)
        {
            try
            {
                // Check if the passed parameters are in place.
                if (!(childElements != null && childElements.Any() && parentElement != null) || string.IsNullOrWhiteSpace(facetName))
                {
                    // Nothing is sent when there are no children, no parent or no facet name.
                    return false;
                }

                // Add Children to root
                var updatableRootElement = new Element
                {
                    Id = parentElement.Id,
                    Type = parentElement.Type,
                    VersionId = parentElement.VersionId,
                    CreationId = parentElement.CreationId
                };

                // Each child is reduced to Id, Type, VersionId and CreationId, like the parent
                // shell above. No names or attributes of the passed elements are part of the
                // request.
                foreach (var childElement in childElements)
                {
                    var updatableChildElement = new Element
                    {
                        Id = childElement.Id,
                        Type = childElement.Type,
                        VersionId = childElement.VersionId,
                        CreationId = childElement.CreationId,
                    };

                    // The freshly created parent's Children collection is relied on to exist.
                    updatableRootElement.Children.Add(updatableChildElement);
                }

                // Wait blocks until the update finishes. The returned collection is not inspected,
                // so true only means no exception was thrown.
                symbioService.CreateOrUpdateElementAsync(new ElementCollection { Elements = new List<Element>() { updatableRootElement } },
                                                         systemData.SymbioApiUrl, systemData.SymbioToken, facetName, "tree", systemData.MandatoryLanguages, nameof(ConnectElementsWithParentInSymbio)).Wait();
                return true;
            }
            catch (Exception ex)
            {
                // The outer and inner exception messages are joined into one text, and the parent
                // id is logged as null when no parent was passed.
                Log.Error("{method}: Error connecting children elements to parent element {parentId}. Error message: {error}.",
                          nameof(ConnectElementsWithParentInSymbio),
                          parentElement?.Id,
                          $"{ex.Message}{ex.InnerException?.Message ?? string.Empty}");

                return false;
            }
        }

        /// <summary>
        /// Create a Module or a Category within Symbio
        /// </summary>
        /// <param name="name">Name of the element</param>
        /// <param name="elementType">Element Type</param>
        /// <param name="sectionNodeId">The Sap Solman Sectionnode ID</param>
        /// <param name="idAttribute">Name of the attribute representing the solman object id</param>
        /// <param name="systemData">System data</param>
        /// <returns>The newly created object</returns>
        public static Element CreateCategoryElement(string name, string elementType, string sectionNodeId, string idAttribute, ExternalSystemDataSolMan systemData)
        {
            // Any exception while building the element is logged and turns into a null result.
            try
            {
                // Categories are created read-only.
                var category = new Element
                {
                    Type = elementType,
                    SetReadOnly = true
                };

                // Blank names become "Unknown" and long names are truncated before being set for
                // each mandatory language.
                SetNameForEveryMandatoryLanguage(name, systemData, category);

                // The SolMan id is stored once under the invariant culture LCID (127). With a
                // blank attribute name, as GetOrCreateRootCategoryElement passes, no id attribute
                // is written.
                if (!string.IsNullOrWhiteSpace(idAttribute))
                    category.SetAttributeValue(idAttribute, CultureInfo.InvariantCulture.LCID, sectionNodeId);

                return category;
            }
            catch (Exception ex)
            {
                Log.Error("{method}: Error: Creating category failed. {msg}", nameof(CreateCategoryElement), ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Builds the element with the standard overload below, then applies a tenant-specific role
        /// attachment when the config key "zf_role_" plus the tenant id holds a value.
        /// </summary>
        public static Element CreateDocumentElement(SectionNode solManDocument, ExternalSystemDataSolMan systemData, ISapSolManServiceWrapper solmanServiceWrapper, ISymbioRestBL symbioService, IConfigStore configStore, IZFSpecificLogic zfLogic)
        {
            var documentElement = CreateDocumentElement(solManDocument, systemData, symbioService, solmanServiceWrapper, configStore);

            // Blocking read; a missing or empty value selects the standard path.
            var roleAnalyzerIdAttribute = configStore.GetAsync("zf_role_" + systemData.SymbioTenantId).Result;
            if (!String.IsNullOrEmpty(roleAnalyzerIdAttribute))
            {
                Log.Information("{method}: Creating Document outside of Symbio Standard. Custom ALVETRO configuration is applied.", nameof(CreateDocumentElement));
                // A failed attachment is only logged; the element is returned either way.
                bool attachedRoleAnalyzerResult = zfLogic.AttachResponsibleRoleToElement(documentElement, roleAnalyzerIdAttribute, systemData);
                if (!attachedRoleAnalyzerResult)
                {
                    Log.Error("{method}: Cannot create Document outside of Symbio Standard. Custom ALVETRO configuration is applied.", nameof(CreateDocumentElement));
                }
            }
            else
            {
                Log.Information("{method}: Creating Document according to Symbio Standard.", nameof(CreateDocumentElement));
            }
            return documentElement;
        }

        /// <summary>
        /// Create a Element with type document
        /// </summary>
        /// <param name="solManDocument"></param>
        /// <param name="systemData"></param>
        /// <param name="symbioService"></param>
        /// <param name="solmanServiceWrapper"></param>
        /// <param name="configStore"></param>
        /// <returns></returns>
        public static Element CreateDocumentElement(SectionNode solManDocument, ExternalSystemDataSolMan systemData, ISymbioRestBL symbioService, ISapSolManServiceWrapper solmanServiceWrapper, IConfigStore configStore)
        {
            string title = string.Empty;
            string fullAddress = string.Empty;

            // Best-practice documents take their title and URL from the node itself; all other
            // types are looked up in SolMan.
            bool isBestPracticeDocument = solManDocument.SectionNodeObjectType.Equals("BESTPRACTICEDOCU");
            // KWOBJID is preferred, with the section node id as fallback; both empty yields "".
            string documentId = GetSolManDocumentId(solManDocument);

            // A document without any id cannot be mapped, so no element is built.
            if (string.IsNullOrEmpty(documentId))
                return null;

            // Missing _SMD_DOCTYPE falls back to the "standard" stereotype.
            var stereotype = GetDocumentStereotype(solManDocument);
            var description = solManDocument.GetAttributeValue("_SMD_DESCRIPTION");
            if (!isBestPracticeDocument)
            {
                // Title and URL come from the SolMan document service; if the document cannot be
                // retrieved, no element is built.
                var (document, url) = solmanServiceWrapper.GetDocument(systemData, documentId, configStore);
                if (document == null)
                    return null;

                title = document.DocTitle;
                fullAddress = url;
            }

            if (isBestPracticeDocument)
            {
                // No SolMan call is made for best-practice documents.
                title = CommonSolmanUtility.GetDocumentNameFromNode(solManDocument);
                fullAddress = CommonSolmanUtility.GetUrlFromDocumentNode(solManDocument);
            }

            // Documents whose title starts with "[Symbio_link]" are skipped by returning null. A
            // null title does not match, because the null-conditional yields null and ?? turns it
            // into false.
            if (title?.StartsWith("[Symbio_link]") ?? false)
                return null;

            // Documents are created read-only, with the stereotype resolved above.
            var symbioElement = new Element
            {
                Type = "knowledgeStructureDocument",
                Stereotype = stereotype,
                SetReadOnly = true
            };

            SetNameForEveryMandatoryLanguage(title, systemData, symbioElement);

            // The same description is set for each mandatory language after HTML decoding, e.g.
            // "R&amp;D" becomes "R&D". A blank description sets nothing.
            foreach (var mandatoryLang in systemData.MandatoryLanguages)
            {
                if (!string.IsNullOrWhiteSpace(description))
                    symbioElement.SetAttributeValue("description", mandatoryLang, description.ToHtmlDecoded());
            }

            // A link is attached only when an address is known; Address and FullAddress both get
            // the same URL, and the title doubles as link title.
            if (!string.IsNullOrEmpty(fullAddress))
            {
                var link = new Link()
                {
                    Address = fullAddress,
                    FullAddress = fullAddress,
                    Title = title
                };
                var listOfLinks = new List<Link>() { link };
                symbioElement.SetAttributeValue("links", CultureInfo.InvariantCulture.LCID, listOfLinks);
            }

            // Three markers are stored once under the invariant LCID: the SolMan ownership flag,
            // the SolMan document id and the section node object type.
            symbioElement.SetAttributeValue("customSolmanownership", CultureInfo.InvariantCulture.LCID, true);
            symbioElement.SetAttributeValue("customSolmandocumentid", CultureInfo.InvariantCulture.LCID, documentId);
            symbioElement.SetAttributeValue("customSolmandocumenttype", CultureInfo.InvariantCulture.LCID, solManDocument.SectionNodeObjectType);
            // The author is always the token proxy user, while the owner comes from the team
            // member id below.
            symbioElement.Related.Add("author", new List<Element>() { symbioService.GetSymbioTokenProxy(systemData) });

            // The owner is resolved from the node's TEAMMEMBERID attribute, falling back to the
            // proxy user.
            AddResponsibleUser(symbioService, symbioElement, systemData, solManDocument);

            return symbioElement;
        }

        /// <summary>
        /// Get element from an ElementCollection
        /// </summary>
        /// <param name="idAttribute"></param>
        /// <param name="id"></param>
        /// <param name="elementColl"></param>
        /// <param name="getLastVersion"></param>
        /// <returns>Only one element from an ElementCollection</returns>
        public static Element GetElementFromElementCollection(string idAttribute, string id, ElementCollection elementColl, bool getLastVersion = false)
        {
            // The id filter runs only when the collection has more than one element and both
            // idAttribute and id are set. With exactly one element, that element is returned
            // without checking its id.
            Element element = null;
            if (elementColl?.Count > 1 && idAttribute != null && id != null)
            {
                if (getLastVersion)
                {
                    // Among all elements with a matching id, the one with the highest float
                    // "version" is picked. For versions 1, 2 and 2.5, the element with 2.5 wins;
                    // on ties the first in list order wins.
                    var elementsFromColl = elementColl?.Elements?.Where(x => x.GetAttributeValue<string>(idAttribute) == id).ToList();
                    if (elementsFromColl?.Count > 0)
                    {
                        float maxVersion = elementsFromColl.Max(e => e.GetAttributeValue<float>("version"));
                        element = elementsFromColl.Find(e => e.GetAttributeValue<float>("version") == maxVersion);
                    }
                }
                else
                {
                    // The first element with a matching id, or null if none matches.
                    element = elementColl.Elements.FirstOrDefault(x => x.GetAttributeValue<string>(idAttribute) == id);
                }
            }
            else
            {
                // Fallback for small collections or missing filter values: the first element, or
                // null for a null or empty collection.
                element = elementColl?.Elements?.FirstOrDefault();
            }
            return element;
        }

        /// <summary>
        /// Retrieves or create a root category in the Symbio architecture.
        /// </summary>
        /// <param name="name">Name of the root category to be created.</param>
        /// <param name="elementType">Type of the root category.</param>
        /// <param name="facetName">Facet to which this category is added.</param>
        /// <param name="configStoreName">Name of the configuration store record for storing the root category ID.</param>
        /// <param name="systemData">System data</param>
        /// <returns>The root category element</returns>
        public static Element GetOrCreateRootCategoryElement(string name, string elementType, string facetName, string configStoreName, ExternalSystemDataSolMan systemData, IConfigStore configStore, ISymbioRestBL symbioService)
        {
            // Any exception, including those from blocking Result and Wait calls, is logged and
            // yields null.
            try
            {
                Element categoryElement = null;

                // Get the Root category ID from ConfigStore
                string rootCategoryElementId = configStore.GetAsync(configStoreName + "_" + systemData.SymbioTenantId)?.Result;

                // Check if the ID is null or empty, then create the category element and connect it to the architecture root
                if (string.IsNullOrWhiteSpace(rootCategoryElementId))
                {
                    // Create new element
                    var newCategory = CreateCategoryElement(name, elementType, null, null, systemData);
                    // The new category is created in the "Detail" view. The server's returned
                    // element, which carries the new Id, replaces the local one.
                    var result = symbioService.CreateOrUpdateElementAsync(new ElementCollection() { Elements = new List<Element> { newCategory } }, systemData.SymbioApiUrl, systemData.SymbioToken, facetName, "Detail", systemData.MandatoryLanguages, nameof(GetOrCreateRootCategoryElement)).Result;
                    newCategory = result?.Elements?.FirstOrDefault();

                    if (newCategory == null)
                    {
                        Log.Error("{method}: Creating category on the document root failed.", nameof(GetOrCreateRootCategoryElement));
                        return null;
                    }

                    // Connect the category into the architecture root
                    bool addedToRoot = AddRootCategoryToRootElement(newCategory, facetName, systemData, symbioService);

                    // If attaching fails, no id is stored and null is returned, so the next call
                    // sees no id and creates another category.
                    if (addedToRoot)
                    {
                        // Save Id of the newly created document root parent category onto config store
                        configStore.AddOrUpdateAsync(configStoreName + "_" + systemData.SymbioTenantId, Convert.ToString(newCategory.Id)).Wait();

                        // Get root category element
                        categoryElement = symbioService.GetElement(Convert.ToString(newCategory.Id), facetName, "tree", systemData.SymbioApiUrl, systemData.SymbioToken);
                    }
                }
                else
                {
                    // Get root category element
                    categoryElement = symbioService.GetElement(rootCategoryElementId, facetName, "tree", systemData.SymbioApiUrl, systemData.SymbioToken);
                }

                // Only name and state1 are kept on the returned element; a null element passes
                // through unchanged.
                RemoveUnnecessaryAttributes(categoryElement);
                return categoryElement;
            }
            catch (Exception ex)
            {
                Log.Error("{method}: Create root category failed. {msg}", nameof(GetOrCreateRootCategoryElement), ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Retrieved the collection of elements form the symbio architecture.
        /// </summary>
        /// <param name="facetName">Facet name</param>
        /// <param name="systemData">External system data</param>
        /// <returns>Element collection with all the elements.</returns>
        public static ElementCollection GetSymbioRootHierarchy(string facetName, ExternalSystemDataSolMan systemData, ISymbioRestBL symbioService) => symbioService.GetElements(systemData.SymbioApiUrl, systemData.SymbioToken, facetName, "tree");

        /// <summary>
        /// Evaluates whether an application service is either sourced in SolMan or is native in Symbio.
        /// </summary>
        /// <param name="applicationService">Application service to evaluate.</param>
        /// <returns>Value whether the service is linked with SolMan or not.</returns>
        public static bool IsApplicationServiceFromSolman(Element applicationService)
        {
            // Elements without a stereotype are treated as native Symbio. Otherwise the stereotype
            // must be in _executableTypes or be "sapExecutable", compared case-sensitively.
            if (applicationService?.Stereotype == null)
                return false;
            else
                return _executableTypes.Contains(applicationService.Stereotype) || applicationService.Stereotype.Equals("sapExecutable");
        }

        /// <summary>
        /// Removes every attribute except name and state1, if the element has any attributes.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        public static bool RemoveUnnecessaryAttributes(Element element)
        {
            // Returns false and changes nothing when there are no attributes.
            if (element?.Attributes is null || element?.Attributes.Count == 0)
                return false;
            else
            {
                // Iterating over a ToList snapshot lets keys be removed from the dictionary during
                // the loop.
                foreach (var attribute in element?.Attributes.ToList())
                {
                    if (attribute.Key != "name" && attribute.Key != "state1")
                        element?.Attributes.Remove(attribute.Key);
                }

                return true;
            }
        }

        /// <summary>
        /// Add a list of names for the specified languages.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="mandatoryLanguages"></param>
        /// <param name="element"></param>
        public static void SetNameForEveryMandatoryLanguage(string name, List<int> mandatoryLanguages, Element element)
        {
            if (mandatoryLanguages == null || element == null)
            {
                // Nothing is set when the language list or the element is missing.
                Log.Error("{method}: Argument null. MandatoryLanguages: {langs}. Element: {element}", nameof(SetNameForEveryMandatoryLanguage), mandatoryLanguages, element);
                return;
            }

            if (string.IsNullOrWhiteSpace(name))
            {
                Log.Warning("{method}: Element name could not be resolved.", nameof(SetNameForEveryMandatoryLanguage));
                // Blank names are replaced so that every mandatory language still receives a name.
                name = "Unknown";
            }

            // For example, a 100-character name is cut to its first 81 characters.
            if (name.Length > NAME_LENGTH_LIMIT)
                name = name.Substring(0, NAME_LENGTH_LIMIT);

            foreach (var lang in mandatoryLanguages)
                element.SetAttributeValue("name", lang, name);
        }

        /// <summary>
        /// Convenience overload that takes the language list from the system data.
        /// </summary>
        public static void SetNameForEveryMandatoryLanguage(string name, ExternalSystemDataSolMan systemData, Element element) => SetNameForEveryMandatoryLanguage(name, systemData.MandatoryLanguages, element);

        /// <summary>
        /// Fill-in overload: if any mandatory language has a blank name, all languages get the
        /// first non-blank name found. For languages [1033, 1031, 1036] with names "A", "B" and
        /// blank, all three become "A", so "B" is overwritten too. If every language already has a
        /// name, nothing changes.
        /// </summary>
        public static void SetNameForEveryMandatoryLanguage(List<int> mandatoryLanguages, Element element)
        {
            if (mandatoryLanguages == null || element == null)
            {
                Log.Error("{method}: Argument null. MandatoryLanguages: {@langs}. Element: {@element}", nameof(SetNameForEveryMandatoryLanguage), mandatoryLanguages, element);
                return;
            }

            // A single blank name is enough to trigger the fill below; the loop stops at the first
            // one.
            bool anyLanguageEmpty = false;

            foreach (var lang in mandatoryLanguages)
            {
                string nameValue = element.GetAttributeValue<string>("name", lang);
                if (string.IsNullOrWhiteSpace(nameValue))
                {
                    anyLanguageEmpty = true;
                    break;
                }
            }

            if (!anyLanguageEmpty)
                return;

            bool alreadyAdded = false;
            foreach (var lang in mandatoryLanguages)
            {
                string nameValue = element.GetAttributeValue<string>("name", lang);
                if (string.IsNullOrWhiteSpace(nameValue))
                    continue;

                // The first non-blank name is copied to all languages through the overload that
                // also truncates to 81 characters.
                SetNameForEveryMandatoryLanguage(nameValue, mandatoryLanguages, element);
                alreadyAdded = true;
                break;
            }

            // No language has a name, so the empty string is passed and "Unknown" is written for
            // every language.
            if (!alreadyAdded)
                SetNameForEveryMandatoryLanguage("", mandatoryLanguages, element);
        }

        /// <summary>
        /// Reads the SolMan document type, defaulting to "standard".
        /// </summary>
        private static string GetDocumentStereotype(SectionNode solManDocument)
        {
            var stereotype = solManDocument.GetAttributeValue("_SMD_DOCTYPE");
            if (string.IsNullOrWhiteSpace(stereotype))
                stereotype = "standard";
            return stereotype;
        }

        /// <summary>
        /// Returns an empty string, never null, when neither KWOBJID nor the section node id is
        /// set.
        /// </summary>
        public static string GetSolManDocumentId(SectionNode solManDocument)
        {
            string documentId = solManDocument.GetAttributeValue("KWOBJID");
            if (string.IsNullOrEmpty(documentId))
            {
                documentId = solManDocument.SectionNodeId;
            }
            if (string.IsNullOrEmpty(documentId))
                return string.Empty;

            return documentId;
        }

        /// <summary>
        /// Maps a role name to the user's boolean role attribute. A null user or an unknown role
        /// yields false, and this class only ever asks for "architect".
        /// </summary>
        private static bool IsInRole(Element user, string role)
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

                default:
                    return false;
            }
        }

        /// <summary>
        /// Stereotypes that mark an application service as sourced in SolMan, used by
        /// IsApplicationServiceFromSolman together with "sapExecutable".
        /// </summary>
        private static readonly HashSet<string> _executableTypes = new HashSet<string>()
        {
            "EXECTRANLOGCOMP",
            "EXECBSPAPPLOGCOMP",
            "CRM_BSP_FRAMELOGCOMP",
            "CRM_WEBCLIENTLOGCOMP",
            "EXECCUSTLOGCOMP",
            "EXECFIORILOGCOMP",
            "WDY_JAVA_SOLMANLOGCOMP",
            "EXECPROGLOGCOMP",
            "EXECSFLOGCOMP",
            "WEBLINKLOGCOMP",
            "EXECWDYAPPCONFLOGCOMP",
            "EXECWDYAPPLOGCOMP",
            "SAP_ST_JOB_DOCU",
        };
    }
}
