/*
 * Declares the business entry point that the controller calls. Sync status is read by key, either
 * as a state object or as stored text, with the key built from a ConfigStorePrefix value plus the
 * tenant id. It also covers solution and branch lookups, whole-structure reads, library,
 * stereotype and structure syncs, element removal, and queueing of sub-process syncs per tenant
 * and element.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using SolManConnector.SapSolManBL.ConsolidationBL;
using SolManConnector.SapSolManBL.CoronaBL.CoronaElementsFactory;
using SolManConnector.SapSolManBL.ExportBL;
using SolManConnector.SapSolManBL.ExportBL.LibraryExportBL;
using SolManConnector.SapSolManBL.ImportBL;
using SolManConnector.SapSolManBL.RemovalBL;
using SolManConnector.SapSolManService;
using SolManConnector.SapSolManService.Model.SymbioExportStructure;
using Symbio.Service.Core.Data;
using System.Threading.Tasks;
using SolManConnector.SapSolManBL.Facade.DiagramElementsFactory;
using SolManConnector.SapSolManBL.Facade.DiagramElementsFactory.Shape;
using SolManConnector.SapSolManService.Constants;

namespace SolManConnector.SapSolManBL.Facade
{
    public interface ISapBLFacade
    {
        /// <summary>
        /// The dequeue, query and queue methods for sub-process syncs are all keyed by tenant id
        /// and element id.
        /// </summary>
        void DequeueSubProcessSynchronization(string tenantId, string elementId);
        List<SelectionFilterValue> GetAllSolutions(string sourceId, Element externalSystemDataElement);

        List<SelectionFilterValue> GetBranchesForSolution(string sourceId, Element externalSystemDataElement);

        Dictionary<string, string> GetSolManScopes(string tenantId);

        /// <summary>
        /// Returns a state object whose SyncState the controller tests for InProcess; the
        /// controller treats a null result as not running.
        /// </summary>
        SolManSyncStateInfo GetSyncStatus(string key);

        /// <summary>
        /// Returns stored text by full key, for example the last sync info for a scope.
        /// </summary>
        string GetSyncStatusFromConfigStore(string key);

        string GetVersion();

        /// <summary>
        /// A null scopeId is the default, leaving the scope choice to the implementation.
        /// </summary>
        JsonStructure GetWholeStructure(ExternalSystemDataSolMan systemData, string scopeId = null);

        bool InsertLibraryElements<T>(ExternalSystemDataSolMan systemData, JsonStructure jsonStructure = null) where T : ISolManExportBl;

        /// <summary>
        /// The controller calls this with null system data and only the tenant id, and skips the
        /// scope sync when it returns false.
        /// </summary>
        bool InsertStereotypesToSymbio(ExternalSystemDataSolMan systemData, string id = null);

        bool IsElementSubProcess(string tenantId, string elementId);
        bool IsSubProcessInProcessOfSynchronization(string tenantId, string elementId);
        void QueueSubProcessSynchronization(string tenantId, string elementId);

        bool RemoveElement(ExternalSystemDataSolMan systemData, ElementCollection elementChangedData);

        void SaveRootStructureIds(ExternalSystemDataSolMan systemData, JsonStructure jsonStructure);

        string SynchronizeNonBestPracticeProcessesFromSolManScopeToSymbio(string tenantId, string scopeId,
            string categoryId);

        /// <summary>
        /// Returns a result string that the controller stores with a UTC time appended.
        /// </summary>
        string SynchronizeStructureFromSolManScopeToSymbio(string tenantId, string scopeId);

        /// <summary>
        /// One overload takes system data and an element and returns nothing; the other takes ids
        /// and returns a string.
        /// </summary>
        void SynchronizeElementWithRootPathToSolMan(ExternalSystemDataSolMan systemData, Element element);
        string SynchronizeElementWithRootPathToSolMan(string tenantId, string elementId);

        bool UpdateGlobalElements(string tenantId);

        Task<bool> UpdateGlobalElementsAsync(ExternalSystemDataSolMan systemData, JsonStructure jsonStructure);
    }
}
