/*
 * Adds relation filters to an element after looking up the referenced organization and roles
 * through ISymbioRestBL. AttachRelatedOrganization fetches one organization by id and attaches it
 * under organizationFilters. AttachResponsibleRoleToElement reads an organization id and a QM role
 * id from the config store under per-tenant keys, checks that all three ids are non-empty, fetches
 * the three elements and checks that none is null, then attaches relations chosen by the element's
 * type. Each filter is a new element holding only Id and Type. A missing id or element logs an
 * error and returns false; an exception gives false in the first method but is rethrown by the
 * second.
 */
using System.Collections.Generic;
using Serilog;
using Symbio.Service.Core.ConfigStore;
using Symbio.Service.Core.Data;
using SolManConnector.SapSolManBL;
using SolManConnector.SymbioServiceBL;

namespace SolManConnector.ZFSpecificLogic
{
    public class ZFSpecificLogic : IZFSpecificLogic
    {
        /// <summary>
        /// Supplies the per-tenant organization and QM role ids; it is read synchronously below.
        /// </summary>
        private readonly IConfigStore _configStore;
        private readonly ISymbioRestBL _symbioService;

        public ZFSpecificLogic(ISymbioRestBL symbioService,
            IConfigStore configStore)
        {
            _symbioService = symbioService;
            _configStore = configStore;
        }

        /// <summary>
        /// Returns false both when the organization is not found and when any exception is thrown,
        /// so the result alone cannot tell the two cases apart.
        /// </summary>
        public bool AttachRelatedOrganization(Element symbioElement, string symbioOrganizationId,
            ExternalSystemDataSolMan systemData)
        {
            Log.Information("AttachRelatedOrganization:###ZF SPECIFIC " +
                            " Setting required organization to the symbio role element started. ZF SPECIFIC: " +
                            $"{symbioOrganizationId}.");
            try
            {
                // A null result means the organization was not found, and the method returns false
                // without touching the element.
                var symbioOrganization = _symbioService.GetElement(symbioOrganizationId,
                    "organization", "Detail",
                    systemData.SymbioApiUrl, systemData.SymbioToken, null);

                if (symbioOrganization == null)
                {
                    Log.Error("AttachRelatedOrganization:###ZF SPECIFIC Error: Organization element is does not exist " +
                              $"in Symbio: OrganizationID: {symbioOrganizationId}");
                    return false;
                }

                // Only Id and Type are copied from the fetched organization into the filter
                // element.
                var organizationFilter = new Element
                {
                    Id = symbioOrganization.Id,
                    Type = symbioOrganization.Type
                };

                // The organization is attached as a one-item list under organizationFilters.
                symbioElement.Related.Add("organizationFilters",
                    new List<Element> {organizationFilter});

                Log.Information($"{nameof(AttachRelatedOrganization)}:" +
                                $"###ZF SPECIFIC  Setting required organization to the symbio role element finished. " +
                                $"ZF SPECIFIC: " +
                                $"{symbioOrganization?.Id}.");
                return true;
            }
            catch (System.Exception exception)
            {
                Log.Error("AttachRelatedOrganization:###ZF SPECIFIC Error: Setting required organization " +
                          $"to the symbio role element failed. ZF SPECIFIC: " +
                          $"{symbioOrganizationId}. {exception.Message}. {exception.InnerException?.Message}");
                return false;
            }
        }

        public bool AttachResponsibleRoleToElement(Element symbioElement, string symbioResponsibleRoleId,
            ExternalSystemDataSolMan systemData)
        {
            Log.Information($"{nameof(AttachResponsibleRoleToElement)}:###ZF SPECIFIC " +
                            " Setting responsible role to the symbio element started. ZF SPECIFIC:" +
                            $"{symbioElement.Id}.");

            try
            {
                // .Result blocks until each config read finishes. Keys end with the tenant id, so
                // tenant t1 reads zf_organization_t1 and zf_role_QM_t1.
                var organizationId = _configStore
                    .GetAsync("zf_organization_" + systemData.SymbioTenantId).Result;
                var responsibleRoleQmId =
                    _configStore.GetAsync("zf_role_QM_" + systemData.SymbioTenantId).Result;

                // Validation runs before any remote fetch, so a blank id costs no call. The
                // caller's role id is checked here too, though it does not come from the config
                // store.
                if (!ElementsExistsInConfigStore(symbioResponsibleRoleId, organizationId, responsibleRoleQmId))
                    return false;

                // Three separate fetches: both roles with type Roles and the organization with
                // type organization. Any of them may return null, which is checked next.
                var responsibleRole = _symbioService.GetElement(symbioResponsibleRoleId,
                    "Roles", "Detail",
                    systemData.SymbioApiUrl, systemData.SymbioToken, null);
                var responsibleRoleQm = _symbioService.GetElement(responsibleRoleQmId,
                    "Roles", "Detail",
                    systemData.SymbioApiUrl, systemData.SymbioToken, null);
                var responsibleOrganization = _symbioService.GetElement(organizationId,
                    "organization", "Detail",
                    systemData.SymbioApiUrl, systemData.SymbioToken, null);

                // Null checks run in the order role, QM role, organization; the first missing
                // element is logged and the method returns false.
                if (!ElementsExistInSymbio(symbioResponsibleRoleId, organizationId, responsibleRoleQmId, responsibleRole,
                        responsibleRoleQm, responsibleOrganization))
                    return false;

                // Each filter copies only the Id and Type of its fetched element.
                var responsibleRoleFilter = new Element
                {
                    Id = responsibleRole.Id,
                    Type = responsibleRole.Type
                };

                var responsibleOrganizationRoleFilter = new Element
                {
                    Id = responsibleOrganization.Id,
                    Type = responsibleOrganization.Type
                };

                var responsibleRoleQmFilter = new Element
                {
                    Id = responsibleRoleQm.Id,
                    Type = responsibleRoleQm.Type
                };

                // mainProcess gets the responsible role. subProcess and knowledgeStructureDocument
                // get the QM role instead, plus a releaselevel1 entry from GetSymbioTokenProxy.
                // Any other type gets neither, so responsibleRoleFilter is attached only for
                // mainProcess.
                switch (symbioElement.Type)
                {
                    case "mainProcess":
                        symbioElement.Related.Add("mainProcessResponsibilities",
                            new List<Element> {responsibleRoleFilter});
                        break;
                    case "subProcess":
                    case "knowledgeStructureDocument":
                        symbioElement.Related.Add("subQMAdminProcessResponsibilities",
                            new List<Element> {responsibleRoleQmFilter});
                        symbioElement.Related.Add("releaselevel1",
                            new List<Element> { _symbioService.GetSymbioTokenProxy(systemData) });
                        break;
                }

                // The organization filter is added for every element type, after the type-specific
                // relations.
                symbioElement.Related.Add("organizationFilters", new List<Element> {responsibleOrganizationRoleFilter});

                Log.Information($"{nameof(AttachResponsibleRoleToElement)}:###ZF SPECIFIC " +
                                $" Setting responsible role to the symbio element finished. ZF SPECIFIC:" +
                                $"{symbioElement.Id}.");
                return true;
            }
            catch (System.Exception exception)
            {
                Log.Error($"{nameof(AttachResponsibleRoleToElement)}:###ZF SPECIFIC Error: " +
                          $"Setting responsible role to the symbio element failed. ZF SPECIFIC:" +
                          $"{symbioElement.Id}. {exception.Message}. {exception.InnerException?.Message}");
                throw;
            }
        }

        /// <summary>
        /// The ids are taken only to name the missing element in the log message.
        /// </summary>
        private bool ElementsExistInSymbio(string symbioResponsibleRoleId, string organizationId,
            string responsibleRoleQmId, Element responsibleRole, Element responsibleRoleQM,
            Element responsibleOrganization)
        {
            if (responsibleRole == null)
            {
                Log.Error(
                    $"{nameof(AttachResponsibleRoleToElement)}:###ZF SPECIFIC Error: Responsible role is not found in Symbio. Role id:{symbioResponsibleRoleId}.");
                return false;
            }

            if (responsibleRoleQM == null)
            {
                Log.Error(
                    $"{nameof(AttachResponsibleRoleToElement)}:###ZF SPECIFIC Error: Responsible role QM is not found in Symbio. Role QM id:{responsibleRoleQmId}.");
                return false;
            }

            if (responsibleOrganization == null)
            {
                Log.Error(
                    $"{nameof(AttachResponsibleRoleToElement)}:###ZF SPECIFIC Error: Responsible organization is not found in Symbio. Organization id:{organizationId}.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Checks run in the order role, QM role, organization; an empty string fails in the same
        /// way as null.
        /// </summary>
        private bool ElementsExistsInConfigStore(string symbioResponsibleRoleId, string organizationId,
            string responsibleRoleQmId)
        {
            if (string.IsNullOrEmpty(symbioResponsibleRoleId))
            {
                Log.Error(
                    $"{nameof(AttachResponsibleRoleToElement)}:###ZF SPECIFIC Error: Responsible role is not found in config store. Role id:{symbioResponsibleRoleId}.");
                return false;
            }

            if (string.IsNullOrEmpty(responsibleRoleQmId))
            {
                Log.Error(
                    $"{nameof(AttachResponsibleRoleToElement)}:###ZF SPECIFIC Error: Responsible role QM is not found in config store. Role QM id:{responsibleRoleQmId}.");
                return false;
            }

            if (string.IsNullOrEmpty(organizationId))
            {
                Log.Error(
                    $"{nameof(AttachResponsibleRoleToElement)}:###ZF SPECIFIC Error: Responsible organization is not found in config store. Organization id:{organizationId}.");
                return false;
            }

            return true;
        }
    }
}
