/*
 * Describes the SolMan OData service as a Refit interface. Refit fills each {name} in a route from
 * the parameter with that name or with that AliasAs name, and by default URL-encodes the value. It
 * sends any parameter that the route does not use as a query string item. Every request carries a
 * JSON Content-Type header.
 */
using Refit;
using System.Threading.Tasks;
using SolManConnector.SapSolManService.Model.SymbioExportStructure;
using SolManConnector.SapSolManService.Model.SymbioExportStructure.Document;
using SolManConnector.SapSolManService.Model.Branches;
using SolManConnector.SapSolManService.Model.Solutions;
using SolManConnector.SapSolManService.Model.SymbioExportStructure.DocumentType;
using SolManConnector.SapSolManService.Model;

namespace SolManConnector.SapSolManService
{
    /// <summary>
    /// The class-level header applies to every method below.
    /// </summary>
    [Headers("Content-Type: application/json")]
    public interface ISapSolManApi
    {
        /// <summary>
        /// Each value goes inside single quotes in the query string, and ChangeDocumentId is always
        /// sent empty.
        /// </summary>
        [Post("/sap/opu/odata/sap/ProcessManagement/CreateDocument?BranchId='{branchId}'&DoctypeName='{docTypeName}'&DocTitle='{docTitle}'&ChangeDocumentId=''&DocumentURL='{documentUrl}'&Language='{language}'")]
        Task<DocumentRoot> CreateDocumentAsync([AliasAs("branchId")] string branchId, [AliasAs("docTypeName")] string docTypeName,
            [AliasAs("docTitle")] string docTitle, [AliasAs("documentUrl")] string documentUrl, [AliasAs("language")]string language);

        /// <summary>
        /// The filter expression is sent as the $filter query item, since it is not in the route.
        /// </summary>
        [Get("/sap/opu/odata/sap/ProcessManagement/BranchSet")]
        Task<Branches> GetAllBranchesForSolutionAsync([AliasAs("$filter")] string filter);

        [Get("/sap/opu/odata/sap/ProcessManagement/SolutionSet?$format=json")]
        Task<Solutions> GetAllSolutionsAsync();

        /// <summary>
        /// Without a scopeId argument, the request uses the default "SAP_DEFAULT_SCOPE" scope.
        /// </summary>
        [Get("/sap/opu/odata/sap/ProcessManagement/BranchContentSet(BranchId='{branchId}',ScopeId='{scopeId}',SiteId='',SystemRole='P')/$value")]
        Task<RootObject> GetAllStructureAsync([AliasAs("branchId")] string branchId, string scopeId = "SAP_DEFAULT_SCOPE");

        [Get("/sap/opu/odata/sap/ProcessManagement/DocumentSet(BranchId='{branchId}',DocumentId='{documentId}')?$format=json")]
        Task<DocumentRoot> GetDocument([AliasAs("branchId")] string branchId, [AliasAs("documentId")] string documentId);

        [Get("/sap/opu/odata/sap/ProcessManagement/SolutionSet('{solutionId}')/DocumentTypeSet?$format=json")]
        Task<DocumentTypesRoot> GetDocumentTypeAsync(string solutionId);

        /// <summary>
        /// Reads the document's raw $value content as a string.
        /// </summary>
        [Get("/sap/opu/odata/sap/ProcessManagement/DocumentSet(BranchId='{branchId}',DocumentId='{documentId}')/$value")]
        Task<string> GetDocumentValue([AliasAs("branchId")] string branchId, [AliasAs("documentId")] string documentId);

        /// <summary>
        /// Same route as GetAllStructureAsync, plus a fixed CategoryId filter.
        /// </summary>
        [Get("/sap/opu/odata/sap/ProcessManagement/BranchContentSet(BranchId='{branchId}',ScopeId='{scopeId}',SiteId='',SystemRole='P')/$value?$filter='CategoryId' eq 'EXECUTABLES'")]
        Task<RootObject> GetExecutablesAsync([AliasAs("branchId")] string branchId, string scopeId = "SAP_DEFAULT_SCOPE");

        [Get("/sap/opu/odata/sap/ProcessManagement/SolutionSet('{solutionId}')/LogicalComponentGroupSet?$format=json")]
        Task<LogicalComponentGroupSetRoot> GetLogicalComponentGroupSetAsync(string solutionId);

        [Get("/sap/opu/odata/sap/ProcessManagement/SolutionSet('{solutionId}')/ScopeSet?$format=json")]
        Task<ScopeSetRoot> GetScopes(string solutionId);

        /// <summary>
        /// Sends the structure string as the PUT body, with ChangeDocumentId always empty.
        /// </summary>
        [Put("/sap/opu/odata/sap/ProcessManagement/BranchContentImporterSet(BranchId='{branchId}',ChangeDocumentId='')/$value")]
        Task<object> UpdateSolManStructureAsync([AliasAs("branchId")] string branchId, [Body] string jsonStructure);
    }
}
