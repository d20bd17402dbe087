/*
 * Turns a tenant id into SolMan and platform connection data read from the config store, then runs
 * syncs in both directions: SolMan scopes and library content into the platform through the
 * structure export and export facade, and single platform processes back to SolMan through import,
 * consolidation and a structure update. Progress is shared through the indexer.
 * SolManSyncStateInfo holds an in-process entry per status key only while a scope or library sync
 * runs. SubProcessesSynchronized holds a tenant_element key while a sub process sync is queued.
 * Callers queue a sub process before syncing it, and the tenant-id overload of
 * SynchronizeElementWithRootPathToSolMan dequeues it when it ends.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Serilog;
using SapSolManConnector;
using SolManConnector.SapSolManBL.ConsolidationBL;
using SolManConnector.SapSolManBL.ExportBL;
using SolManConnector.SapSolManBL.ExportBL.LibraryExportBL;
using SolManConnector.SapSolManBL.ImportBL;
using SolManConnector.SapSolManBL.RemovalBL;
using SolManConnector.SapSolManService.Constants;
using SolManConnector.SapSolManService.Model.SymbioExportStructure;
using SolManConnector.SapSolManService.SapSolManServiceWrapper;
using SolManConnector.SymbioServiceBL;
using Symbio.Service.Core.ConfigStore;
using Symbio.Service.Core.Data;

namespace SolManConnector.SapSolManBL.Facade
{
    /// <summary>
    /// Orchestrates the syncs: reads the tenant's settings from the config store, keeps the sync
    /// states and hands the work to the business logic classes.
    /// </summary>
    public class SapBLFacade : ISapBLFacade
    {
        /// <summary>
        /// Formatted with the invariant culture, so weekday and month names in the stored last-sync
        /// texts are in English whatever the server culture is.
        /// </summary>
        private const string TIME_FORMAT = "dddd, dd MMMM yyyy HH:mm:ss";

        /// <summary>
        /// The node types whose ids are saved per tenant under "TYPE_tenantId".
        /// </summary>
        private static readonly string[] RootStructureTypes =
        {
            SolManObjectTypes.ROOT, SolManObjectTypes.ROOTGROUP, SolManObjectTypes.E2EROOT, SolManObjectTypes.LIBROOT,
            SolManObjectTypes.LIBROOTGRP, SolManObjectTypes.LIBPROCSTEPROOT, SolManObjectTypes.LIBPROCSTEPACHFOLDERGRP
        };

        private readonly IConfigStore _configStore;
        /// <summary>
        /// Shared state across requests: running sync states and queued sub processes live here
        /// rather than in this object, so every caller sees the same entries.
        /// </summary>
        private readonly SolManServiceIndexer _indexer;
        private readonly ISapSolManServiceWrapper _solManServiceWrapper;
        private readonly ISymbioRestBL _symbioService;
        private readonly ISolManStructureExportBL _structureExportBL;
        private readonly ISolManExportFacade _exportFacade;
        private readonly ISolManImportBL _importBL;
        private readonly ISolManConsolidateBL _consolidateBL;
        private readonly ISapRemovalBL _removalBL;

        public SapBLFacade(IConfigStore configStore, SolManServiceIndexer indexer, ISapSolManServiceWrapper solManServiceWrapper,
            ISymbioRestBL symbioService, ISolManStructureExportBL structureExportBL, ISolManExportFacade exportFacade,
            ISolManImportBL importBL, ISolManConsolidateBL consolidateBL, ISapRemovalBL removalBL)
        {
            _configStore = configStore;
            _indexer = indexer;
            _solManServiceWrapper = solManServiceWrapper;
            _symbioService = symbioService;
            _structureExportBL = structureExportBL;
            _exportFacade = exportFacade;
            _importBL = importBL;
            _consolidateBL = consolidateBL;
            _removalBL = removalBL;
        }

        public void DequeueSubProcessSynchronization(string tenantId, string elementId)
        {
            // TryRemove does nothing for a missing key, so dequeueing an element that was never
            // queued, or dequeueing it twice, has no effect.
            _indexer.SubProcessesSynchronized.TryRemove(SubProcessKey(tenantId, elementId), out _);
        }

        public List<SelectionFilterValue> GetAllSolutions(string sourceId, Element externalSystemDataElement)
        {
            // The connection comes from the passed element, not from the config store, so this
            // works for a tenant that is not yet linked; a null response at any level gives an
            // empty list.
            var solutions = _solManServiceWrapper.GetAllSolutions(GetSystemDataFromExternalSystem(externalSystemDataElement), _configStore);
            return solutions?.Root?.Results?.Select(x => new SelectionFilterValue(x.SolutionId, x.SolutionName)).ToList()
                   ?? new List<SelectionFilterValue>();
        }

        public List<SelectionFilterValue> GetBranchesForSolution(string sourceId, Element externalSystemDataElement)
        {
            // The solution is taken from the element's customSolmanSolution attribute; a null
            // response at any level gives an empty list.
            var branches = _solManServiceWrapper.GetAllBranchesForSolution(GetSystemDataFromExternalSystem(externalSystemDataElement), _configStore);
            return branches?.Root?.Results?.Select(x => new SelectionFilterValue(x.BranchId, x.BranchName)).ToList()
                   ?? new List<SelectionFilterValue>();
        }

        public Dictionary<string, string> GetSolManScopes(string tenantId)
        {
            // Languages are not loaded, since listing scopes needs only the SolMan connection; an
            // unlinked tenant makes GetSystemData throw here.
            return GetSolManScopes(GetSystemData(tenantId, false));
        }

        public SolManSyncStateInfo GetSyncStatus(string key)
        {
            // Returns null when no sync is running under the key, because SynchronizeScope and
            // UpdateGlobalElements remove their entry when they finish.
            return _indexer.SolManSyncStateInfo.TryGetValue(key, out var syncStateInfo) ? syncStateInfo : null;
        }

        public string GetSyncStatusFromConfigStore(string key)
        {
            // Blocks on the config store; this is where the persisted last-sync texts written by
            // SynchronizeScope are read back.
            return _configStore.GetAsync(key).Result;
        }

        public string GetVersion()
        {
            // Null when the assembly has no version.
            return Assembly.GetExecutingAssembly().GetName().Version?.ToString();
        }

        public JsonStructure GetWholeStructure(ExternalSystemDataSolMan systemData, string scopeId = null)
        {
            // A null scopeId loads the structure without restricting it to one scope.
            return _solManServiceWrapper.GetAllStructure(systemData, null, null, _configStore, scopeId);
        }

        public bool InsertLibraryElements<T>(ExternalSystemDataSolMan systemData, JsonStructure jsonStructure = null) where T : ISolManExportBl
        {
            // T picks the export class; the facade hands the call to that class's
            // SyncLibraryElements.
            return _exportFacade.SyncLibraryElements<T>(jsonStructure, systemData);
        }

        public bool InsertStereotypesToSymbio(ExternalSystemDataSolMan systemData, string id = null)
        {
            try
            {
                // Without system data the tenant's settings are loaded with languages; the
                // FillLanguages call after it then returns at once, but it fills languages for
                // system data passed in without them.
                systemData ??= GetSystemData(id);
                FillLanguages(systemData);
                // The existing stereotypes are grouped by ExternalId and passed to each export.
                var symbioStereotypes = _symbioService.GetAllStereotypesFromSymbio(systemData.SymbioApiUrl, systemData.SymbioToken).Values
                    .ToLookup(x => x.ExternalId);

                var stereotypes = new List<StereotypeModel>();
                // Five exports contribute. Any exception, including one rethrown by an export,
                // ends the whole insert with false; stereotypes written before it stay written.
                stereotypes.AddRange(_exportFacade.GetStereotypesForInsertion<LogicalComponentGroupExport>(systemData, symbioStereotypes));
                stereotypes.AddRange(_exportFacade.GetStereotypesForInsertion<ExecutableExport>(systemData, symbioStereotypes));
                stereotypes.AddRange(_exportFacade.GetStereotypesForInsertion<ProcessStepOriginalExport>(systemData, symbioStereotypes));
                stereotypes.AddRange(_exportFacade.GetStereotypesForInsertion<RoleExport>(systemData, symbioStereotypes));
                stereotypes.AddRange(_exportFacade.GetStereotypesForInsertion<DocumentExport>(systemData, symbioStereotypes));

                // Null entries from an export are skipped rather than sent.
                foreach (var stereotype in stereotypes.Where(x => x != null))
                {
                    _symbioService.CreateOrUpdateStereotype(stereotype, systemData.SymbioApiUrl, systemData.SymbioToken);
                }

                return true;
            }
            catch (Exception e)
            {
                Log.Error("{method}: Inserting the stereotypes failed. {msg}", nameof(InsertStereotypesToSymbio), e.Message);
                return false;
            }
        }

        public bool IsElementSubProcess(string tenantId, string elementId)
        {
            try
            {
                var systemData = GetSystemData(tenantId, false);
                // Any read error is logged and gives false, so an element that cannot be read
                // counts as not being a sub process.
                var element = _symbioService.GetElement(elementId, SymbioFacetNames.PROCESSES, "Detail", systemData.SymbioApiUrl, systemData.SymbioToken);
                return element?.Type == SymbioElementTypes.SUBPROCESS;
            }
            catch (Exception e)
            {
                Log.Error("{method}: Reading the element failed. {msg}", nameof(IsElementSubProcess), e.Message);
                return false;
            }
        }

        public bool IsSubProcessInProcessOfSynchronization(string tenantId, string elementId)
        {
            // Only a check: it reserves nothing, so callers that need exclusivity must use
            // QueueSubProcessSynchronization.
            return _indexer.SubProcessesSynchronized.ContainsKey(SubProcessKey(tenantId, elementId));
        }

        /// <summary>
        /// A sub process that is already queued is refused, so two syncs of one element never run
        /// at once.
        /// </summary>
        public void QueueSubProcessSynchronization(string tenantId, string elementId)
        {
            // TryAdd checks and adds in one step, so of two concurrent callers only one succeeds.
            // For tenant "t1" and element "42" the key is "t1_42".
            if (!_indexer.SubProcessesSynchronized.TryAdd(SubProcessKey(tenantId, elementId), elementId))
                throw new InvalidOperationException($"The sub process {elementId} is already being synchronized.");
        }

        public bool RemoveElement(ExternalSystemDataSolMan systemData, ElementCollection elementChangedData)
        {
            try
            {
                // The structure is loaded through the removal logic. An element that SolMan does
                // not hold counts as removed and returns true without writing anything.
                var jsonStructure = _removalBL.GetWholeStructure(systemData);
                if (!_removalBL.CheckIfElementExistsInSolMan(elementChangedData, jsonStructure))
                    return true;

                // Deletion is a structure update: the marked structure is written back to SolMan
                // rather than removed node by node.
                var markedStructure = _removalBL.MarkElementsForDeletion(elementChangedData, jsonStructure);
                _solManServiceWrapper.UpdateSolManStructure(systemData, markedStructure, null, null, _configStore);
                return true;
            }
            catch (Exception e)
            {
                Log.Error("{method}: Removing the element from SolMan failed. {msg}", nameof(RemoveElement), e.Message);
                return false;
            }
        }

        public void SaveRootStructureIds(ExternalSystemDataSolMan systemData, JsonStructure jsonStructure)
        {
            // Only the first node of each type is saved, under the type followed by "_" and the
            // tenant id; a type absent from the structure leaves its stored key untouched.
            foreach (var type in RootStructureTypes)
            {
                var node = jsonStructure.SectionNodes.FirstOrDefault(x => x.SectionNodeObjectType == type);
                if (node != null)
                    _configStore.AddOrUpdateAsync(type + "_" + systemData.SymbioTenantId, node.SectionNodeId).Wait();
            }
        }

        public string SynchronizeNonBestPracticeProcessesFromSolManScopeToSymbio(string tenantId, string scopeId, string categoryId)
        {
            // The lambda adapts the import to SynchronizeScope's three-argument signature by
            // capturing categoryId.
            return SynchronizeScope(tenantId, scopeId, (systemData, jsonStructure, scopeName) =>
                _structureExportBL.ImportNonBestPracticeProcessStructureToSymbio(systemData, jsonStructure, scopeName, categoryId));
        }

        public string SynchronizeStructureFromSolManScopeToSymbio(string tenantId, string scopeId)
        {
            return SynchronizeScope(tenantId, scopeId, _structureExportBL.ImportBestPracticeStructureToSymbio);
        }

        public void SynchronizeElementWithRootPathToSolMan(ExternalSystemDataSolMan systemData, Element element)
        {
            try
            {
                // Languages are filled before anything else unless the system data already has
                // them.
                FillLanguages(systemData);
                // Only the Id of the passed element is used: it is read again with its root path,
                // so the import sees the chain of elements above it.
                var args = ElementsQueryArgs.Create().IncludeRootPath();
                var elementWithRootPath = _symbioService.GetElement(Convert.ToString(element.Id), SymbioFacetNames.PROCESSES, "Detail",
                    systemData.SymbioApiUrl, systemData.SymbioToken, args);

                if (!_importBL.ValidateProcessStructure(elementWithRootPath))
                    throw new InvalidOperationException("The element has no valid process structure (process and scenario above it).");

                // Consolidation must succeed before SolMan is written, so a failed consolidation
                // leaves SolMan unchanged.
                var jsonStructure = _importBL.CreateElementJsonStructureWithRootPathForProcesses(elementWithRootPath, systemData);
                if (!_consolidateBL.ConsolidateProcessElements(systemData, jsonStructure))
                    throw new InvalidOperationException("The related elements of the process could not be consolidated.");
                _solManServiceWrapper.UpdateSolManStructure(systemData, jsonStructure, null, null, _configStore);
            }
            catch (Exception e)
            {
                Log.Error("{method}: Synchronizing the element {id} to SolMan failed. {msg}", nameof(SynchronizeElementWithRootPathToSolMan), element?.Id, e.Message);
                // Rethrown after logging, so the tenant-id overload can turn the error into its
                // result text.
                throw;
            }
        }

        public string SynchronizeElementWithRootPathToSolMan(string tenantId, string elementId)
        {
            try
            {
                var systemData = GetSystemData(tenantId);
                var element = _symbioService.GetElement(elementId, SymbioFacetNames.PROCESSES, "Detail", systemData.SymbioApiUrl, systemData.SymbioToken);
                SynchronizeElementWithRootPathToSolMan(systemData, element);
                return "Synchronization of the sub process to SAP Solution Manager finished with success";
            }
            catch (Exception e)
            {
                // The inner message is preferred, since blocking .Result calls wrap errors in an
                // AggregateException.
                return "Synchronization of the sub process to SAP Solution Manager failed. " + (e.InnerException?.Message ?? e.Message);
            }
            finally
            {
                // Runs on success and failure alike, so the queue entry is released even if
                // loading the tenant or the element throws.
                DequeueSubProcessSynchronization(tenantId, elementId);
            }
        }

        public bool UpdateGlobalElements(string tenantId)
        {
            var statusKey = ConfigStorePrefix.STATUSLIBRARY + tenantId;
            // The in-process state is set before the tenant's settings are read, so a status query
            // sees the sync from its start.
            _indexer.SolManSyncStateInfo[statusKey] = new SolManSyncStateInfo(SyncState.InProcess, DateTime.UtcNow, null);
            try
            {
                var systemData = GetSystemData(tenantId);
                // .Result wraps failures in an AggregateException, which is why the catch logs the
                // inner message first.
                return UpdateGlobalElementsAsync(systemData, GetWholeStructure(systemData)).Result;
            }
            catch (Exception e)
            {
                Log.Error("{method}: Synchronizing the library elements failed. {msg}", nameof(UpdateGlobalElements), e.InnerException?.Message ?? e.Message);
                return false;
            }
            finally
            {
                // Removed in every case, so GetSyncStatus returns null once the sync is over,
                // whether it succeeded or failed.
                _indexer.SolManSyncStateInfo.TryRemove(statusKey, out _);
            }
        }

        public Task<bool> UpdateGlobalElementsAsync(ExternalSystemDataSolMan systemData, JsonStructure jsonStructure)
        {
            return Task.Run(() =>
            {
                FillLanguages(systemData);
                // All four syncs run even if an earlier one fails, since their results are
                // combined only at the end. Logical component groups and executables come before
                // process step originals, which look them up in the "it" facet to link them.
                // Documents have no library sync here; they are reached as related elements.
                var logicalComponentGroups = _exportFacade.SyncLibraryElements<LogicalComponentGroupExport>(jsonStructure, systemData);
                var executables = _exportFacade.SyncLibraryElements<ExecutableExport>(jsonStructure, systemData);
                var processStepOriginals = _exportFacade.SyncLibraryElements<ProcessStepOriginalExport>(jsonStructure, systemData);
                var roles = _exportFacade.SyncLibraryElements<RoleExport>(jsonStructure, systemData);
                return logicalComponentGroups && executables && processStepOriginals && roles;
            });
        }

        /// <summary>
        /// Marks the scope sync as running, loads the scope's structure, hands it to the import and
        /// writes the last-sync keys that the pages show. Returns the result text.
        /// </summary>
        private string SynchronizeScope(string tenantId, string scopeId, Func<ExternalSystemDataSolMan, JsonStructure, string, bool> import)
        {
            // The scope id stands in as its name until the lookup finds a non-blank name, so
            // status and result texts always have one.
            var statusKey = ConfigStorePrefix.STATUSSCOPE + tenantId;
            var scopeName = scopeId;
            _indexer.SolManSyncStateInfo[statusKey] = new SolManSyncStateInfo(SyncState.InProcess, DateTime.UtcNow, scopeName);
            try
            {
                var systemData = GetSystemData(tenantId);
                if (GetSolManScopes(systemData).TryGetValue(scopeId, out var name) && !string.IsNullOrWhiteSpace(name))
                {
                    scopeName = name;
                    // The entry is changed in place, so a running status query shows the resolved
                    // name.
                    _indexer.SolManSyncStateInfo[statusKey].ScopeName = scopeName;
                }

                // The scope's own structure is loaded and passed to the import together with the
                // resolved name.
                var success = import(systemData, GetWholeStructure(systemData, scopeId), scopeName);
                var time = DateTime.UtcNow.ToString(TIME_FORMAT, CultureInfo.InvariantCulture);
                // The last-sync time is written whether the import succeeds or fails; the
                // last-success key is written only on success, with " - Success" appended.
                _configStore.AddOrUpdateAsync(ConfigStorePrefix.LAST_SYNC_SCOPE + tenantId, time).Wait();
                if (!success)
                    return $"Synchronization of the scope {scopeName} failed";

                _configStore.AddOrUpdateAsync(ConfigStorePrefix.LAST_SUCCESS_SYNC_SCOPE + tenantId, $"{time} - Success").Wait();
                return $"Synchronization of the scope {scopeName} finished with success";
            }
            catch (Exception e)
            {
                Log.Error("{method}: Synchronizing the scope {scope} failed. {msg}", nameof(SynchronizeScope), scopeId, e.InnerException?.Message ?? e.Message);
                // An exception also records the last-sync time, but never the last-success key.
                _configStore.AddOrUpdateAsync(ConfigStorePrefix.LAST_SYNC_SCOPE + tenantId,
                    DateTime.UtcNow.ToString(TIME_FORMAT, CultureInfo.InvariantCulture)).Wait();
                return $"Synchronization of the scope {scopeName} failed. {e.InnerException?.Message ?? e.Message}";
            }
            finally
            {
                // Removed in every case, so a later scope sync of the tenant starts with a fresh
                // state entry.
                _indexer.SolManSyncStateInfo.TryRemove(statusKey, out _);
            }
        }

        /// <summary>
        /// Reads the tenant's settings, as the event handlers store them, into the system data.
        /// </summary>
        private ExternalSystemDataSolMan GetSystemData(string tenantId, bool withLanguages = true)
        {
            // The solution id decides whether the tenant is linked; without one every other
            // setting is skipped and the call throws.
            var solutionId = _configStore.GetAsync(ConfigStorePrefix.SOLUTION_ID + tenantId).Result;
            if (string.IsNullOrEmpty(solutionId))
                throw new InvalidOperationException($"The tenant '{tenantId}' is not linked to SAP Solution Manager.");

            var systemData = new ExternalSystemDataSolMan
            {
                SymbioTenantId = tenantId,
                SolManSolutionId = solutionId,
                SolManBranchId = _configStore.GetAsync(ConfigStorePrefix.BRANCH_ID + tenantId).Result,
                SolManUsername = _configStore.GetAsync(ConfigStorePrefix.USER + tenantId).Result,
                SolManPassword = PasswordUtility.Decrypt(_configStore.GetAsync(ConfigStorePrefix.PASSWORD + tenantId).Result),
                SolManApiUrl = _configStore.GetAsync(ConfigStorePrefix.SOLMAN_URL + tenantId).Result,
                SolManHttpHeaders = _configStore.GetAsync(ConfigStorePrefix.SOLMAN_HTTP_HEADERS + tenantId).Result,
                ServiceUrl = _configStore.GetAsync(ConfigStorePrefix.SERVICE_URL + tenantId).Result,
                SymbioApiUrl = _configStore.GetAsync(ConfigStorePrefix.SYMBIO_URL + tenantId).Result,
                SymbioToken = _configStore.GetAsync(ConfigStorePrefix.TOKEN + tenantId).Result
            };
            // Callers that only talk to SolMan pass false and skip the call to the platform for
            // languages.
            if (withLanguages)
                FillLanguages(systemData);
            return systemData;
        }

        /// <summary>
        /// Reads the SolMan connection from the external system element of a platform drop-down
        /// request; its password is not yet encrypted there.
        /// </summary>
        private static ExternalSystemDataSolMan GetSystemDataFromExternalSystem(Element externalSystem)
        {
            // The password is used as read from the element, with no decryption, and the tenant
            // and platform fields stay unset, so this data serves only SolMan calls.
            return new ExternalSystemDataSolMan
            {
                SolManApiUrl = externalSystem.GetAttributeValue<string>("customSolmanUrl") + "/",
                SolManUsername = externalSystem.GetAttributeValue<string>("customSolmanUsername"),
                SolManPassword = externalSystem.GetAttributeValue<string>("customSolmanPassword"),
                SolManSolutionId = externalSystem.GetAttributeValue<string>("customSolmanSolution"),
                SolManHttpHeaders = externalSystem.GetAttributeValue<string>("customSolmanHttpHeaders")
            };
        }

        private Dictionary<string, string> GetSolManScopes(ExternalSystemDataSolMan systemData)
        {
            var scopes = _solManServiceWrapper.GetSolManScopes(systemData, _configStore);
            // A null response gives an empty dictionary; ToDictionary throws ArgumentException if
            // a ScopeId occurs twice.
            return scopes?.Results?.ToDictionary(x => x.ScopeId, x => x.ScopeName) ?? new Dictionary<string, string>();
        }

        private void FillLanguages(ExternalSystemDataSolMan systemData)
        {
            // Filled at most once: a non-empty list returns at once, while a null or empty one
            // triggers the fetch.
            if (systemData.MandatoryLanguages?.Count > 0)
                return;
            // The default data culture is returned through the same call and stored with the
            // languages.
            systemData.MandatoryLanguages = _symbioService.GetMandatoryLanguagesId(systemData.SymbioApiUrl, systemData.SymbioToken, out var defaultDataCulture);
            systemData.DefaultDataCulture = defaultDataCulture;
        }

        /// <summary>
        /// Tenant and element together form the key, so the same element id in two tenants gets
        /// separate entries.
        /// </summary>
        private static string SubProcessKey(string tenantId, string elementId) => $"{tenantId}_{elementId}";
    }
}
