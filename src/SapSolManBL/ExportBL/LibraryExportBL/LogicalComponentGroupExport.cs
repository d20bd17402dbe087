/*
 * Mirrors SAP Solution Manager logical component groups into Symbio as read-only elements of type
 * "system" with stereotype "logicalComponentGroup", under a root category named "SAP Logical
 * Component Groups". SyncLibraryElements reads the whole group set from SolMan. It queues groups
 * that are missing from Symbio for one batch save and sends groups whose rebuilt data no longer
 * matches to a new version. The batch results are then linked under the root and released.
 * GetOrCreate looks a single group up by its "id" attribute and, when it is absent, builds and
 * saves it and then re-saves the root in tree mode with the new element as a child.
 * CreateLogicalComponentGroup is the shared builder, and CompareElements decides whether a stored
 * element still matches that rebuilt form.
 */
using SolManConnector.SapSolManBL.ExportBL.LibraryExportBL;
using SolManConnector.SapSolManService.HelperServices;
using SolManConnector.SapSolManService.Model;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using SolManConnector.SapSolManService.Model.SymbioExportStructure;
using SolManConnector.SapSolManService.SapSolManServiceWrapper;
using SolManConnector.SymbioServiceBL;
using Symbio.Service.Core.ConfigStore;
using Symbio.Service.Core.Data;
using Serilog;
using SolManConnector.SapSolManService;
using SolManConnector.Utility;


namespace SolManConnector.SapSolManBL.ExportBL.LibraryExportBL
{
    /// <summary>
    /// Export handler for logical component groups, built on the shared SolManExportBl helpers for
    /// lookup, root categories, versioning and release.
    /// </summary>
    public class LogicalComponentGroupExport : SolManExportBl
    {
        public LogicalComponentGroupExport(ISapSolManServiceWrapper solManServiceWrapper,
            ISymbioRestBL symbioService,
            IConfigStore configStore, ComplexCustomAttributeService complexCustomAttributeService)
            : base(solManServiceWrapper, symbioService, configStore, complexCustomAttributeService) { }

        /// <summary>
        /// Attaches only the first element of relatedElements to baseElement under relatedType and
        /// returns the list now stored under that key. A null or empty input list yields an empty
        /// sequence and leaves baseElement unchanged.
        /// </summary>
        public override IEnumerable<Element> AddRelated(Element baseElement, string solManElementId, List<Element> relatedElements, ExternalSystemDataSolMan systemData, string relatedType, JsonStructure jsonStructure)
        {
            Log.Verbose($"{nameof(AddRelated)}: Started adding related logical component group for base element:{baseElement.Id}, and type:{baseElement.Type}.");
            try
            {
                if (relatedElements == null || relatedElements.Count == 0) return Enumerable.Empty<Element>();
                // Extra related elements are ignored; only a warning records that they were
                // dropped.
                if (relatedElements.Count > 1) Log.Warning("AddRelated: There is more than one logical components. First one will be taken.");
                var logicalComponentGroup = relatedElements.FirstOrDefault();

                var element = PrepareElementForRelated(logicalComponentGroup);

                // The element is stored as a one-item list, so the return value below normally
                // holds exactly this element.
                baseElement.Related?.Add(relatedType, new List<Element> {element});
                baseElement.Related.TryGetValue(relatedType, out var relatedElementList);
                Log.Verbose($"{nameof(AddRelated)}: Finished adding related logical component groups for element:{baseElement.Id}, and type:{baseElement.Type}.");


                return relatedElementList;
            }
            catch (Exception ex)
            {
                Log.Error($"{nameof(AddRelated)}: Finished adding related logical component groups for element:{baseElement.Id}, and type:{baseElement.Type}. Error:{ex.Message}. Inner message {ex.InnerException?.Message} ");
                throw;
            }
        }

        /// <summary>
        /// Returns true only when the stored Symbio element still matches what SolMan data would
        /// produce now. False has two meanings: a guard failed, in which case updatedElement stays
        /// null, or the data differs, in which case updatedElement holds the rebuilt element ready
        /// for versioning. The element argument is only null-checked; the stored copy is reloaded
        /// from Symbio by id.
        /// </summary>
        public bool CompareElementData(string elementId, Element element, LogicalComponentGroupSetRoot logicalComponentGroupSetRoot, ExternalSystemDataSolMan systemData, out Element updatedElement)
        {
            try
            {
                // Assigned before any return so the out parameter has a value on every path.
                updatedElement = null;
                Log.Verbose("CompareElementData: Started comparing existing element. ElementID=" + elementId + ".");
                if (string.IsNullOrWhiteSpace(elementId))
                {
                    Log.Verbose("CompareElementData: Unable to compare logical component group. No element ID provided.");
                    return false;
                }

                if (element == null)
                {
                    Log.Verbose("CompareElementData: Unable to compare logical component group. ElementID=" + elementId + ". Element is null.");
                    return false;
                }

                if (logicalComponentGroupSetRoot == null)
                {
                    Log.Verbose($"CompareElementData: Unable to compare logical component group. ElementID={elementId}. Logical Component Group set is null.");
                    return false;
                }


                // The boolean result is not used; a null existingElement is what signals "not
                // found".
                TryGetSolManElementFromSymbio(elementId, "id", "it", out var existingElement, systemData);
                if (existingElement == null)
                {
                    Log.Verbose($"CompareElementData: Unable to compare logical component group. ElementID={elementId}. Element is not found in Symbio.");
                    return false;
                }

                updatedElement = CreateLogicalComponentGroup(elementId, logicalComponentGroupSetRoot, systemData);
                if (updatedElement == null)
                {
                    Log.Verbose($"CompareElementData: Unable to compare logical component groups. Unable to create symbio data from SolMan data. ElementID={elementId}.");
                    return false;
                }

                // Copying Id and VersionId lets the rebuilt element address the existing Symbio
                // record when it is later saved as a new version.
                if (existingElement.Id.HasValue) updatedElement.Id = existingElement.Id;
                if (existingElement.VersionId.HasValue) updatedElement.VersionId = existingElement.VersionId;

                return CompareElements(existingElement, updatedElement, systemData);
            }
            catch (Exception ex)
            {
                Log.Error("CompareElementData: Error comparing existing logical component group. GroupID=" + elementId + " .Error message: " + ex.Message + ex.InnerException?.Message + ".");
                throw;
            }
        }

        /// <summary>
        /// Returns the stored element with existed=true when one carries this id. Otherwise it
        /// returns the newly created element with existed=false, which can be null when SolMan
        /// data, the root category or a matching item is unavailable.
        /// </summary>
        public override (Element element, bool existed) GetOrCreate(string elementId, ExternalSystemDataSolMan systemData, JsonStructure jsonStructure)
        {
            Log.Verbose("GetOrCreate: Started creating or getting logical component group.");
            try
            {
                bool found = TryGetSolManElementFromSymbio(elementId, "id", "it", out var element, systemData);

                if (found) return (element, true);

                // Blocks on the async creation. A failure inside it surfaces as an
                // AggregateException, which is why the catch below also logs the inner message.
                return (Task.Run(() => CreateLogicalComponentGroupWithHierarchy(elementId, systemData)).Result, false);
            }
            catch (Exception ex)
            {
                Log.Error("GetOrCreate: Creating or getting logical component group failed." + ex.Message + ".Inner message: " + ex.InnerException?.Message);
                throw;
            }
        }

        /// <summary>
        /// Supplies the single stereotype this exporter needs, "SAP Logical Component Group" under
        /// "systemType" with key "logicalComponentGroup", matching the Stereotype set in
        /// CreateLogicalComponentGroup.
        /// </summary>
        public override IEnumerable<StereotypeModel> GetStereotypesForInsertion(ExternalSystemDataSolMan systemData, ILookup<string, StereotypeModel> symbioStereotypes)
        {
            Log.Verbose("GetStereotypesForInsertion: Creating LCG Stereotype started.");
            try
            {
                var lcgStereotype = CreateNewStereotypeElement("SAP Logical Component Group", "systemType", "logicalComponentGroup", symbioStereotypes, systemData, true);
                Log.Verbose("GetStereotypesForInsertion: Creating LCG Stereotype finished.");
                return new List<StereotypeModel>{ lcgStereotype };
            }
            catch (Exception ex)
            {
                Log.Error("GetStereotypesForInsertion: Creating LCG Stereotype failed. " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Returns true whenever no exception occurs, including the early exits when SolMan returns
        /// no data, the root category cannot be obtained or the item list is null. Callers cannot
        /// tell a skipped run from a completed one.
        /// </summary>
        public override bool SyncLibraryElements(JsonStructure jsonStructure, ExternalSystemDataSolMan systemData)
        {
            Log.Information("SyncLibraryElements: *** SYNCHRONIZATION OF LOGICAL COMPONENT GROUPS HAS STARTED ***");
            try
            {
                if (!GetLogicalComponentGroupFromSolMan(systemData, out var logicalComponentGroupSetRoot)) return true;

                var lcgRootElement = GetOrCreateRootCategoryElement("SAP Logical Component Groups", "buildingBlock", "it",
                    "systemsRoot", systemData);

                if (lcgRootElement == null) return true;
                if (logicalComponentGroupSetRoot?.root?.items == null) return true;

                // Only brand-new groups go into this batch; changed groups are written one by one
                // inside the loop.
                var neededElements = new ElementCollection {Elements = new List<Element>() };

                foreach (var logicalComponentGroupItem in logicalComponentGroupSetRoot?.root?.items)
                {
                    var found = TryGetSolManElementFromSymbio(logicalComponentGroupItem.LogicalComponentGroupId, "id", "it", out var existingElement, systemData);
                    if (!found)
                    {
                        var element = CreateLogicalComponentGroup(logicalComponentGroupItem.LogicalComponentGroupId, logicalComponentGroupSetRoot, systemData);
                        if(element != null) neededElements.Elements.Add(element);
                    }
                    else
                    {
                        // A false result covers both real differences and failed guards; either
                        // way the loop passes updatedElement on for a new version.
                        var compareResult = CompareElementData(logicalComponentGroupItem.LogicalComponentGroupId, existingElement, logicalComponentGroupSetRoot, systemData, out var updatedElement);
                        if (!compareResult)
                        {
                            CreateNewVersionAndUpdateElement(updatedElement, "it", systemData);
                        }
                    }

                }

                // Saves all new groups in one "Detail" request and waits synchronously for the
                // result.
                var elementsCollection = _symbioService.CreateOrUpdateElementAsync(
                    neededElements,
                    systemData.SymbioApiUrl,
                    systemData.SymbioToken,
                    "it",
                    "Detail",
                    systemData.MandatoryLanguages,
                    callerName: nameof(SyncLibraryElements)
                ).Result;

                // Only the newly created elements are linked under the root and released;
                // versioned elements were handled earlier in the loop.
                ConnectElementsWithParentInSymbio(elementsCollection.Elements, lcgRootElement, "it", systemData);

                ReleaseElements(elementsCollection.Elements, systemData);
                Log.Information("SyncLibraryElements:*** SYNCHRONIZATION OF LOGICAL COMPONENT GROUPS HAS FINISHED ***");

                return true;
            }
            catch (Exception ex)
            {
                Log.Error("***SYNCHRONIZATION OF LOGICAL COMPONENT GROUPS HAS FAILED *** \n SyncLibraryElements:  Adding related logical component groups failed. Error:" + ex.Message + ". Inner message " + ex?.InnerException?.Message + " ");
                throw;
            }
        }

        /// <summary>
        /// Replaces the root's children in the payload with just the newly added elements and saves
        /// the root in "tree" mode. It returns the collection it sent, not the service response.
        /// </summary>
        private async Task<ElementCollection> AddApplicationElementsToHierarchyAsync(ExternalSystemDataSolMan systemData, Element lcgRootElement, ElementCollection addedElements)
        {
            try
            {
                lcgRootElement.Children.Clear();
                // Attributes and related entries are cleared on the same objects held in
                // addedElements, so the tree save carries only structure. Callers that keep those
                // objects see them stripped afterwards.
                foreach (var element in addedElements?.Elements)
                {
                    element.Attributes.Clear();
                    element.Related.Clear();
                    lcgRootElement.Children.Add(element);
                }

                // Count is 1 because the payload holds only the root element.
                var itSystemsElementCollection = new ElementCollection { Elements = new List<Element> (), Count = 1 };
                itSystemsElementCollection.Elements.Add(lcgRootElement);

                // Task.Run with an async delegate unwraps the inner task, so the await lasts until
                // the save itself completes.
                await Task.Run(() => _symbioService.CreateOrUpdateElementAsync(
                    itSystemsElementCollection,
                    systemData.SymbioApiUrl,
                    systemData.SymbioToken,
                    "it",
                    "tree",
                    systemData.MandatoryLanguages,
                    callerName: nameof(AddApplicationElementsToHierarchyAsync)
                ));
                return itSystemsElementCollection;
            }
            catch (Exception ex)
            {
                Log.Error("AddApplicationElementsToHierarchyAsync: Add application elements to hierarchy failed. " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Checks, in order, type, stereotype, invariant-culture "id", names in every mandatory
        /// language and the "owner" relation, and stops at the first mismatch. For example, if the
        /// SolMan title changes from "Finance" to "Fin", the names "SolMan_Fin" and
        /// "SolMan_Finance" differ, so the method returns false and the group is versioned.
        /// </summary>
        private  bool CompareElements(Element existingElement, Element updatedElement, ExternalSystemDataSolMan systemData)
        {
            if (!updatedElement.Type.Equals(existingElement.Type)) return false;
            if (!updatedElement.Stereotype.Equals(existingElement.Stereotype)) return false;
            if (!updatedElement.GetAttributeValue<string>("id", CultureInfo.InvariantCulture.LCID).Equals(existingElement.GetAttributeValue<string>("id", CultureInfo.InvariantCulture.LCID)))
                return false;
            if (!CompareMandatoryLanguageNameAttribute(existingElement, updatedElement, systemData)) return false;
            if (!CompareRelated("owner", existingElement, updatedElement)) return false;
            return true;
        }



        /// <summary>
        /// Maps one SolMan item to an unsaved Element, or returns null when the set, root or item
        /// list is null or no item has this id. The id match uses string.Equals, which is ordinal
        /// and case-sensitive, and the first match wins when ids repeat.
        /// </summary>
        private Element CreateLogicalComponentGroup(string elementId, LogicalComponentGroupSetRoot logicalComponentGroupSetRoot, ExternalSystemDataSolMan systemData)
        {
            try
            {
                var logicalComponentGroupItem = logicalComponentGroupSetRoot?.root?.items?.FirstOrDefault(x => x.LogicalComponentGroupId.Equals(elementId));
                if (logicalComponentGroupItem == null) return null;
                else
                {
                    var logicalComponentGroup = new Element { Type = "system", Stereotype = "logicalComponentGroup", SetReadOnly = true };

                    // Every mandatory language gets the same prefixed title, e.g. "Finance"
                    // becomes "SolMan_Finance".
                    CommonSymbioUtility.SetNameForEveryMandatoryLanguage("SolMan_" + logicalComponentGroupItem.LogicalComponentGroupTitle, systemData, logicalComponentGroup);
                    // Stored under the invariant LCID, the same key CompareElements reads when
                    // comparing ids.
                    logicalComponentGroup.SetAttributeValue("id", CultureInfo.InvariantCulture.LCID, logicalComponentGroupItem.LogicalComponentGroupId);
                    // The owner is the proxy element for the configured Symbio token;
                    // CompareElements checks this relation under "owner".
                    logicalComponentGroup.Related.Add("owner", new List<Element> { _symbioService.GetSymbioTokenProxy(systemData) });

                    return logicalComponentGroup;
                }
            }
            catch (Exception ex)
            {
                Log.Error("CreateLogicalComponentGroup: Error creating logical component group.");
                throw;
            }
        }

        /// <summary>
        /// Reloads the full SolMan group set on every call, ensures the root category exists,
        /// builds the requested group and saves it in "Detail" mode. It then places the saved
        /// result under the root. Any missing prerequisite returns null before anything is saved.
        /// </summary>
        private async Task<Element> CreateLogicalComponentGroupWithHierarchy(string elementId, ExternalSystemDataSolMan systemData)
        {
            try
            {
                if (!GetLogicalComponentGroupFromSolMan(systemData, out var logicalComponentGroupSetRoot))
                {
                    return null;
                }

                var lcgRootElement = GetOrCreateRootCategoryElement("SAP Logical Component Groups", "buildingBlock", "it",
                    "systemsRoot", systemData);

                if (lcgRootElement == null)
                {
                    return null;
                }

                var element = CreateLogicalComponentGroup(elementId, logicalComponentGroupSetRoot, systemData);
                if (element == null)
                {
                    return null;
                }

                var neededElements = new ElementCollection {Elements = new List<Element>()};
                neededElements.Elements.Add(element);

                // The null-conditional before Result lets a null task yield null instead of
                // throwing.
                var addedElements = _symbioService.CreateOrUpdateElementAsync(
                    neededElements,
                    systemData.SymbioApiUrl,
                    systemData.SymbioToken,
                    "it",
                    "Detail",
                    systemData.MandatoryLanguages,
                    callerName: nameof(CreateLogicalComponentGroupWithHierarchy)
                )?.Result;

                // The hierarchy step runs only when the save returned at least one element.
                if (addedElements != null && addedElements.Elements != null && addedElements.Elements.Count > 0)
                {
                    await AddApplicationElementsToHierarchyAsync(systemData, lcgRootElement, addedElements);
                }
                Log.Verbose("GetOrCreate: Finished creating  logical component group.");
                // The returned object went through AddApplicationElementsToHierarchyAsync, so its
                // attributes and related entries have already been cleared.
                return addedElements?.Elements?.FirstOrDefault();
            }
            catch (Exception ex)
            {
                Log.Error("CreateLogicalComponentGroupWithHierarchy:Error creating logical component group with its hierarchy.");
                throw;
            }
        }
    }
}
