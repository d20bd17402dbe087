/*
 * Mirrors the roles that the diagram lanes of the SolMan graphic refer to into the role facet,
 * matched on the "id" attribute. SyncLibraryElements handles all roles in one pass, while
 * GetOrCreate handles a single role when it is needed. Both build elements with CreateRoleElement
 * and file new ones under the same category from GetOrCreateRolesRootCategory. New elements are
 * saved first, then linked to that category, because linking needs the stored element.
 * CompareElementData decides whether an existing role needs a new version.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Serilog;
using SolManConnector.SapSolManService.Constants;
using SolManConnector.SapSolManService.HelperServices;
using SolManConnector.SapSolManService.Model.SymbioExportStructure;
using SolManConnector.SapSolManService.Model.SymbioExportStructure.Graphic;
using SolManConnector.SapSolManService.SapSolManServiceWrapper;
using SolManConnector.SymbioServiceBL;
using SolManConnector.Utility;
using Symbio.Service.Core.ConfigStore;
using Symbio.Service.Core.Data;

namespace SolManConnector.SapSolManBL.ExportBL.LibraryExportBL
{
    /// <summary>
    /// The roles of the SolMan graphic (the roles the diagram lanes refer to) as roles of the
    /// "Roles" facet, identified by their "id" attribute and kept under the "SAP Roles" category.
    /// </summary>
    public class RoleExport : SolManExportBl
    {
        public RoleExport(ISapSolManServiceWrapper solManServiceWrapper, ISymbioRestBL symbioService, IConfigStore configStore, ComplexCustomAttributeService complexCustomAttributeService) : base(solManServiceWrapper, symbioService, configStore, complexCustomAttributeService)
        {
        }

        /// <summary>
        /// Returns the element together with a flag that is true only when the element already
        /// existed. It is also false when the structure has no role with this id.
        /// </summary>
        public override (Element, bool) GetOrCreate(string elementId, ExternalSystemDataSolMan systemData, JsonStructure jsonStructure)
        {
            Log.Verbose("{methodName}: Started getting or creating role. ElementID={id}.", "GetOrCreate", elementId);
            try
            {
                // The null-conditional chain turns a structure without a graphic, graphic node or
                // role list into a null role, so the method returns (null, false). If two roles
                // share an id, the first one wins.
                var role = jsonStructure.Graphic?.GraphicNode?.Roles?.FirstOrDefault(x => x.Id == elementId);
                if (role == null)
                    return (null, false);

                // An existing role is returned without comparing its data; only the sync pass
                // creates new versions.
                if (TryGetSolManElementFromSymbio(elementId, SymbioAttributeTypes.ID, SymbioFacetNames.ROLE, out var roleElement, systemData))
                    return (roleElement, true);

                // Result blocks until the call finishes. A failure arrives wrapped, which is why
                // the catch below also logs the inner message.
                var createdCollection = _symbioService.CreateOrUpdateElementAsync(new ElementCollection() { Elements = new List<Element>() { CreateRoleElement(role, systemData) } }, systemData.SymbioApiUrl, systemData.SymbioToken, SymbioFacetNames.ROLE, SymbioFacetViewNames.DETAIL, systemData.MandatoryLanguages, "GetOrCreate").Result;
                // The saved element is picked from the returned collection by its "id". Only this
                // stored element carries the platform Id that the parent link needs. If it is not
                // found, the method returns (null, false) and links nothing.
                roleElement = GetElementFromElementCollection(SymbioAttributeTypes.ID, elementId, createdCollection);
                if (roleElement != null)
                    ConnectElementsWithParentInSymbio(new List<Element>() { roleElement }, GetOrCreateRolesRootCategory(systemData), SymbioFacetNames.ROLE, systemData);

                Log.Verbose("{methodName}: Finished getting or creating role. ElementID={id}.", "GetOrCreate", elementId);
                return (roleElement, false);
            }
            catch (Exception e)
            {
                Log.Error("{methodName}: Error getting or creating the role. RoleID={id}. Error message: {error}.", "GetOrCreate", elementId, e.Message + e.InnerException?.Message);
                // The exception is rethrown after logging, so the caller sees the failure.
                // SyncLibraryElements instead reports failure as false.
                throw;
            }
        }

        public override IEnumerable<StereotypeModel> GetStereotypesForInsertion(ExternalSystemDataSolMan systemData, ILookup<string, StereotypeModel> symbioStereotypes)
        {
            Log.Verbose("GetStereotypesForInsertion: Creating Role Stereotype started.");
            try
            {
                // A single "SAP Role" stereotype covers every role, so the list always has exactly
                // one item.
                var roleStereotype = CreateNewStereotypeElement("SAP Role", SymbioStereotypeTypes.ROLE_TYPE, SymbioStereotypeTypes.SAP_ROLE, symbioStereotypes, systemData, true);
                Log.Verbose("GetStereotypesForInsertion: Creating Role Stereotype finished.");
                return new List<StereotypeModel> { roleStereotype };
            }
            catch (Exception e)
            {
                Log.Error("GetStereotypesForInsertion: Creating Role Stereotype failed. " + e.Message);
                throw;
            }
        }

        /// <summary>
        /// Creates the roles of the graphic that are not in the repository in one batch, links them
        /// to the "SAP Roles" category and releases them; changed ones get a new version. It returns
        /// false on missing input, without the category, or on any failure.
        /// </summary>
        public override bool SyncLibraryElements(JsonStructure jsonStructure, ExternalSystemDataSolMan systemData)
        {
            Log.Information("*** SYNCHRONIZATION OF ROLES HAS STARTED ***");

            if (systemData == null || jsonStructure == null)
                return false;

            try
            {
                // The category is resolved before any role is touched, so a missing category ends
                // the sync before anything is created.
                var rootCategoryElement = GetOrCreateRolesRootCategory(systemData);
                if (rootCategoryElement == null)
                    return false;

                // A structure without roles gives an empty loop, so the method returns true with
                // only the category ensured.
                var roles = jsonStructure.Graphic?.GraphicNode?.Roles ?? new List<GraphicRole>();
                // Loaded once with only name and id, this collection serves as the existence
                // lookup for every role in the loop.
                var symbioRoles = _symbioService.GetElements(systemData.SymbioApiUrl, systemData.SymbioToken, SymbioFacetNames.ROLE, SymbioFacetViewNames.DETAIL, new string[] { SymbioAttributeTypes.NAME, SymbioAttributeTypes.ID }, null);
                var newRoles = new List<Element>();
                foreach (var role in roles)
                {
                    // Comparing with true also covers a null collection. For example, if Elements
                    // is null, Any yields null, null != true is true, and the role is treated as
                    // new.
                    if (symbioRoles?.Elements?.Any(x => x.GetAttributeValue<string>(SymbioAttributeTypes.ID) == role.Id) != true)
                    {
                        var roleElement = CreateRoleElement(role, systemData);
                        roleElement.SetReadOnly = true;
                        newRoles.Add(roleElement);
                    }
                    else if (!CompareElementData(role, systemData, out var updatedElement))
                    {
                        // The result of the versioning is not checked, so the loop continues with
                        // the next role either way.
                        CreateNewVersionAndUpdateElement(updatedElement, SymbioFacetNames.ROLE, systemData);
                    }
                }

                if (newRoles.Count > 0)
                {
                    // All new roles go to the platform in one call. Only the elements it returns
                    // are then linked and released, in that order.
                    var createdCollection = _symbioService.CreateOrUpdateElementAsync(new ElementCollection() { Elements = newRoles }, systemData.SymbioApiUrl, systemData.SymbioToken, SymbioFacetNames.ROLE, SymbioFacetViewNames.DETAIL, systemData.MandatoryLanguages, "SyncLibraryElements").Result;
                    ConnectElementsWithParentInSymbio(createdCollection?.Elements, rootCategoryElement, SymbioFacetNames.ROLE, systemData);
                    ReleaseElements(createdCollection?.Elements, systemData);
                }

                Log.Information("*** SYNCHRONIZATION OF ROLES HAS FINISHED ***");
                return true;
            }
            catch (Exception e)
            {
                // Roles created or versioned before the failure stay as they are; only the result
                // turns false.
                Log.Error("*** SYNCHRONIZATION OF ROLES HAS FAILED *** \n {methodName}: Error: {error}.", "SyncLibraryElements", e.Message + (e.InnerException?.Message ?? string.Empty));
                return false;
            }
        }

        /// <summary>
        /// Rebuilds the element from the SolMan role and compares it with the stored one, which
        /// gives its Id and VersionId to the rebuilt element. It returns false when the data differs
        /// or a comparison is not possible.
        /// </summary>
        private bool CompareElementData(GraphicRole role, ExternalSystemDataSolMan systemData, out Element updatedElement)
        {
            // Setting the out value first gives it a defined null when the lookup fails and the
            // method returns early.
            updatedElement = null;
            if (!TryGetSolManElementFromSymbio(role.Id, SymbioAttributeTypes.ID, SymbioFacetNames.ROLE, out var existingElement, systemData))
                return false;

            updatedElement = CreateRoleElement(role, systemData);
            updatedElement.Id = existingElement.Id;
            updatedElement.VersionId = existingElement.VersionId;

            // The checks stop at the first difference. For example, a role with the same type and
            // stereotype but a new name fails the name comparison, returns false, and the caller
            // creates a new version. A description is not compared, since CreateRoleElement never
            // sets one.
            return updatedElement.Type.Equals(existingElement.Type)
                && updatedElement.Stereotype.Equals(existingElement.Stereotype)
                && role.Id.Equals(existingElement.GetAttributeValue<string>(SymbioAttributeTypes.ID, CultureInfo.InvariantCulture.LCID))
                && CompareMandatoryLanguageNameAttribute(existingElement, updatedElement, systemData)
                && CompareRelated(SymbioRestRelatedTypes.OWNER, existingElement, updatedElement)
                && CompareRelated(SymbioRestRelatedTypes.AUTHOR, existingElement, updatedElement);
        }

        /// <summary>
        /// Builds an unsaved role with the role's name, its id in "id" and the token proxy as owner
        /// and author.
        /// </summary>
        private Element CreateRoleElement(GraphicRole role, ExternalSystemDataSolMan systemData)
        {
            var roleElement = new Element
            {
                Type = SymbioElementTypes.ROLE,
                Stereotype = SymbioStereotypeTypes.SAP_ROLE
            };

            // A graphic role has only one name, so the same text is written for every mandatory
            // language.
            CommonSymbioUtility.SetNameForEveryMandatoryLanguage(role.Name, systemData, roleElement);
            // The id is stored under the invariant culture, so it is language-neutral. Both the
            // lookups and CompareElementData match on it.
            roleElement.SetAttributeValue(SymbioAttributeTypes.ID, CultureInfo.InvariantCulture.LCID, role.Id);
            // Owner and author are both the token proxy, so for a rebuilt role CompareRelated
            // checks whether the stored owner and author are still that proxy.
            roleElement.Related.Add(SymbioRestRelatedTypes.OWNER, new List<Element>() { _symbioService.GetSymbioTokenProxy(systemData) });
            roleElement.Related.Add(SymbioRestRelatedTypes.AUTHOR, new List<Element>() { _symbioService.GetSymbioTokenProxy(systemData) });

            return roleElement;
        }

        private Element GetOrCreateRolesRootCategory(ExternalSystemDataSolMan systemData)
        {
            // Both GetOrCreate and SyncLibraryElements resolve the category through this method,
            // so roles from either path end up under the same "SAP Roles" container of the role
            // facet.
            return GetOrCreateRootCategoryElement("SAP Roles", SymbioElementTypes.ROLECONTAINER, SymbioFacetNames.ROLE, "rolesRoot", systemData);
        }
    }
}
