/*
 * Declares the calls to SolMan for reading solutions, branches, scopes, structure, executables,
 * documents, document types and logical component groups, and for creating documents and updating
 * structure. Every method takes the external system data and a config store. Four of them also
 * take a token and cookies: CreateDocument, GetAllStructure, GetExecutables and
 * UpdateSolManStructure.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Symbio.Service.Core.ConfigStore;
using SolManConnector.SapSolManBL;
using SolManConnector.SapSolManService.Model;
using SolManConnector.SapSolManService.Model.Branches;
using SolManConnector.SapSolManService.Model.SymbioExportStructure;
using SolManConnector.SapSolManService.Model.SymbioExportStructure.Document;
using SolManConnector.SapSolManService.Model.SymbioExportStructure.DocumentType;
using SolManConnector.SapSolManService.Model.Solutions;

namespace SolManConnector.SapSolManService.SapSolManServiceWrapper
{
    public interface ISapSolManServiceWrapper
    {
        string CreateDocument(ExternalSystemDataSolMan externalSystem, string token, string cookies, IConfigStore configStore, string linkTitle, string linkUrl, string documentTypeId, string language);

        Branches GetAllBranchesForSolution(ExternalSystemDataSolMan externalSystem, IConfigStore configStore);

        /// <summary>
        /// Only this method and GetAllLogicalComponentGroupsAsync return tasks; the rest return
        /// their results directly.
        /// </summary>
        Task<IEnumerable<DocumentTypes>> GetAllDocumentTypesAsync(ExternalSystemDataSolMan externalSystem, IConfigStore configStore);

        Task<LogicalComponentGroupSetRoot> GetAllLogicalComponentGroupsAsync(
            ExternalSystemDataSolMan externalSystem,
            IConfigStore configStore);

        Solutions GetAllSolutions(ExternalSystemDataSolMan externalSystem, IConfigStore configStore);

        /// <summary>
        /// scopeId defaults to SAP_DEFAULT_SCOPE here and in GetExecutables, so callers that omit
        /// it pass that string.
        /// </summary>
        JsonStructure GetAllStructure(
            ExternalSystemDataSolMan externalSystem,
            string token,
            string cookies,
            IConfigStore configStore,
            string scopeId = "SAP_DEFAULT_SCOPE");

        (DocumentNode Document, string DocLink) GetDocument(
            ExternalSystemDataSolMan externalSystem,
            string documentId,
            IConfigStore configStore);

        /// <summary>
        /// Returns the same JsonStructure type as GetAllStructure, which is also what
        /// ISapSerializer.Deserialize produces.
        /// </summary>
        JsonStructure GetExecutables(ExternalSystemDataSolMan externalSystem, string token, string cookies, IConfigStore configStore, string scopeId = "SAP_DEFAULT_SCOPE");

        Scopes GetSolManScopes(ExternalSystemDataSolMan externalSystem, IConfigStore configStore);

        /// <summary>
        /// The return type is object, so callers must cast or inspect the result themselves.
        /// </summary>
        object UpdateSolManStructure(
            ExternalSystemDataSolMan externalSystem,
            JsonStructure jsonStructure,
            string token,
            string cookies,
            IConfigStore configStore);
    }
}
