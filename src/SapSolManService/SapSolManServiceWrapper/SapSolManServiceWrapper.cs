/*
 * Blocking wrapper over a SolMan API client, obtained on every call from
 * ISapSolmanApiService.GetSapSolManApi, that reads the process structure, executables, documents,
 * document types, branches, logical component groups, solutions and scopes, and writes new
 * documents and structure updates. The structure reads pass the returned RootObject through
 * ISapSerializer to get a JsonStructure, and the update path serializes a JsonStructure to a
 * string before sending it. The structure, executables, create and update calls retry once after a
 * failure, requesting all solutions first and then repeating the same request. Depending on the
 * method, failures are logged and rethrown, or logged and turned into an empty result. Refit
 * ApiException bodies are read as string dictionaries, and their joined values are logged and, in
 * some methods, stored in the exception's Data.
 */
using Refit;
using Serilog;
using Symbio.Service.Core.ConfigStore;
using SolManConnector.SapSolManBL;
using SolManConnector.SapSolManService.Model;
using SolManConnector.SapSolManService.Model.Branches;
using SolManConnector.SapSolManService.Model.SymbioExportStructure;
using SolManConnector.SapSolManService.Model.SymbioExportStructure.Document;
using SolManConnector.SapSolManService.Model.SymbioExportStructure.DocumentType;
using SolManConnector.SapSolManService.Model.Solutions;
using SolManConnector.SapSolManService.SapSerialization;
using System;
using System.Collections.Generic;
using DocumentTypes = SolManConnector.SapSolManService.Model.SymbioExportStructure.DocumentType.DocumentTypes;
using System.Threading.Tasks;
using System.Linq;

namespace SolManConnector.SapSolManService.SapSolManServiceWrapper
{
    public class SapSolManServiceWrapper : ISapSolManServiceWrapper
    {
        /// <summary>
        /// Used in both directions: it turns the SolMan RootObject into JsonStructure on reads and
        /// turns JsonStructure into the request string on update.
        /// </summary>
        private readonly ISapSerializer _sapSerializer;
        /// <summary>
        /// Source of the API client; every call asks it for a client, passing token and cookies for
        /// the structure and write calls and only the config store for the plain reads.
        /// </summary>
        private readonly ISapSolmanApiService _solmanApiService;
        /// <summary>
        /// Sets only the serializer, so _solmanApiService stays null when an instance is built this
        /// way.
        /// </summary>
        public SapSolManServiceWrapper(ISapSerializer sapSerializer)
        {
            _sapSerializer = sapSerializer;
        }

        public SapSolManServiceWrapper(ISapSerializer sapSerializer, ISapSolmanApiService sapSolmanApiService)
        {
            _solmanApiService = sapSolmanApiService;
            _sapSerializer = sapSerializer;
        }
        public JsonStructure GetAllStructure(ExternalSystemDataSolMan externalSystem, string token, string cookies,
            IConfigStore configStore,
            string scopeId = "SAP_DEFAULT_SCOPE")
        {
            Log.Verbose("{method}: Started with parameter branchId='{branchId}'.", nameof(GetAllStructure),
                externalSystem.SolManBranchId);

            RootObject solManStructureRepresentation;
            try
            {
                // Blocking with .Result wraps any failure in an AggregateException, so the handler
                // below appends the inner exception's message to reach the underlying error text.
                solManStructureRepresentation = _solmanApiService.GetSapSolManApi(externalSystem, token, cookies,
                    configStore).GetAllStructureAsync(externalSystem.SolManBranchId, scopeId).Result;
            }
            catch (Exception e)
            {
                Log.Warning(
                    "{method}: Error getting the SolMan structure (first attempt).Scope id ={scopeId}. Check if the scope is not corrupt {msg}",
                    nameof(GetAllStructure), scopeId, (e.Message + e.InnerException?.Message));
                try
                {
                    // Before the single retry, the solutions list is requested and its result
                    // discarded; if this call fails, Wait throws an AggregateException, which
                    // skips the ApiException handler and lands in the general one.
                    _solmanApiService
                        .GetSapSolManApi(externalSystem, token, cookies, configStore).GetAllSolutionsAsync().Wait();
                    // GetAwaiter().GetResult() rethrows the original exception without wrapping
                    // it, which lets a Refit ApiException from this retry reach the dedicated
                    // handler below.
                    solManStructureRepresentation = _solmanApiService.GetSapSolManApi(externalSystem, token, cookies,
                        configStore).GetAllStructureAsync(externalSystem.SolManBranchId, scopeId).GetAwaiter().GetResult();
                }
                catch (ApiException exception)
                {
                    // The error body is read as a flat string dictionary and its values are joined
                    // with "; ", so a body holding two messages such as "A" and "B" becomes "A;
                    // B".
                    Dictionary<string, string> errorContent =
                        exception.GetContentAsAsync<Dictionary<string, string>>().Result;
                    string msg = string.Join("; ", errorContent.Values);
                    Log.Error(
                        "{method}: Error getting the SolMan structure (second attempt).Scope id ={scopeId}. Check if the scope is not corrupt {msg}",
                        nameof(GetAllStructure), scopeId, (msg + exception.Message + exception.InnerException?.Message));
                    // The joined server text is attached under the key "UserMessage" so callers
                    // can show it after the rethrow; the plain rethrow keeps the original stack
                    // trace.
                    exception.Data.Add("UserMessage", msg);
                    throw;
                }
                catch (Exception exception)
                {
                    Log.Error(
                        "{method}: Error getting the SolMan structure (second attempt).Scope id ={scopeId}. Check if the scope is not corrupt {msg}",
                        nameof(GetAllStructure), scopeId, (exception.Message + exception.InnerException?.Message));
                    throw;
                }
            }

            try
            {
                // Deserialization runs only after one of the two fetch attempts has succeeded, and
                // its failures are logged and rethrown separately from fetch errors.
                JsonStructure deserialized =
                    _sapSerializer
                        .Deserialize(solManStructureRepresentation);

                Log.Verbose("{method}: Finished.", nameof(GetAllStructure));
                return deserialized;
            }
            catch (Exception e)
            {
                Log.Warning("{method}: Error deserializing SolMan structure. {msg}", nameof(GetAllStructure),
                    (e.Message + e.InnerException?.Message));
                throw;
            }
        }

        /// <summary>
        /// Follows the same fetch, retry once, deserialize sequence as GetAllStructure, but calls
        /// the executables endpoint and has no separate ApiException handling.
        /// </summary>
        public JsonStructure GetExecutables(ExternalSystemDataSolMan externalSystem, string token, string cookies,
            IConfigStore configStore,
            string scopeId = "SAP_DEFAULT_SCOPE")
        {
            Log.Verbose("{method}: Started with parameter branchId='{branchId}'.", nameof(GetExecutables),
                externalSystem.SolManBranchId);

            RootObject solManExecutablesStructureRepresentation;
            try
            {
                solManExecutablesStructureRepresentation = _solmanApiService.GetSapSolManApi(externalSystem, token, cookies,
                    configStore).GetExecutablesAsync(externalSystem.SolManBranchId, scopeId).Result;
            }
            catch (Exception e)
            {
                Log.Warning("{method}: Error getting the SolMan executables (first attempt). {msg}", nameof(GetExecutables),
                    (e.Message));
                try
                {
                   _solmanApiService
                        .GetSapSolManApi(externalSystem, token, cookies, configStore).GetAllSolutionsAsync().Wait();
                    // This retry blocks with .Result, so a failure arrives wrapped in an
                    // AggregateException and only its outer message is logged.
                    solManExecutablesStructureRepresentation = _solmanApiService.GetSapSolManApi(externalSystem, token, cookies,
                        configStore).GetExecutablesAsync(externalSystem.SolManBranchId, scopeId).Result;
                }
                catch (Exception exception)
                {
                    Log.Error("{method}: Error getting the SolMan executables (second attempt). {msg}", nameof(GetExecutables),
                       (exception.Message));
                    throw;
                }
            }

            try
            {
                JsonStructure deserialized =
                    _sapSerializer
                        .Deserialize(solManExecutablesStructureRepresentation);

                Log.Verbose("{method}: Finished.", nameof(GetExecutables));
                return deserialized;
            }
            catch (Exception e)
            {
                Log.Warning("{method}: Error deserializing SolMan structure. {msg}", nameof(GetAllStructure),
                    (e.Message));
                throw;
            }
        }

        /// <summary>
        /// Returns the document node together with a link that is either read from SolMan, built
        /// locally, or left empty; any failure yields an empty node and an empty link rather than
        /// an exception.
        /// </summary>
        public (DocumentNode Document, string DocLink) GetDocument(ExternalSystemDataSolMan externalSystem,
            string documentId, IConfigStore configStore)
        {
            try
            {
                // The flag is stored per tenant in the config store; a missing or unparsable value
                // makes TryParse leave generateDocLinks false, so no local link is built.
                bool.TryParse(configStore.GetAsync("generateDocLinks_" + externalSystem.SymbioTenantId).Result,
                    out bool generateDocLinks);
                DocumentRoot documentRoot =
                    _solmanApiService
                        .GetSapSolManApi(externalSystem, configStore).GetDocument(externalSystem.SolManBranchId, documentId).Result;
                string docLink = string.Empty;
                // A document flagged as a URL has its link taken from the document's value
                // endpoint, which takes priority over the generated link.
                if (documentRoot.Document.IsDocumentUrl)
                {
                    docLink = _solmanApiService
                        .GetSapSolManApi(externalSystem, configStore).GetDocumentValue(externalSystem.SolManBranchId, documentId).Result;
                    Log.Verbose("{method}: SolMan document link: {docLink}", nameof(GetDocument), docLink);
                }
                else if (generateDocLinks)
                {
                    // Builds an OData value path from the trimmed API URL and the raw IDs, without
                    // escaping; for branch B1 and document D9, the appended path is
                    // /sap/opu/odata/sap/processmanagement/DocumentSet(BranchId='B1',DocumentId='D9')/$value.
                    docLink = externalSystem.SolManApiUrl.Trim() +
                              "/sap/opu/odata/sap/processmanagement/DocumentSet(BranchId='" +
                              externalSystem.SolManBranchId + "',DocumentId='" + documentId + "')/$value";
                    Log.Verbose("{method}: Generated document link: {docLink}", nameof(GetDocument), docLink);
                }
                else
                {
                    Log.Verbose("{method}: Document value is empty.", nameof(GetDocument));
                }

                Log.Verbose("{method}: Finished.", nameof(GetDocument));
                return (documentRoot.Document, docLink);
            }
            catch (Exception e)
            {
                Log.Warning("{method}: Error getting document(documentId='{documentId}')! {msg}", nameof(GetDocument),
                    documentId, (e.Message + e.InnerException?.Message));
                // Failures are swallowed here, so callers receive a default DocumentNode instead
                // of an exception.
                return (new DocumentNode(), string.Empty);
            }
        }

        /// <summary>
        /// Creates a link document of the given type and language in the configured branch and
        /// returns its new ID, which is null when the response or its document is missing.
        /// </summary>
        public string CreateDocument(ExternalSystemDataSolMan externalSystem, string csrfToken, string cookies,
            IConfigStore configStore,
            string linkTitle, string linkUrl, string documentTypeId, string language)
        {
            Log.Verbose(
                "{method}: Started with parameters linkTitle='{linkTitle}', linkUrl='{linkUrl}', documentType='{docType}', language='{language}'.",
                nameof(CreateDocument), linkTitle, linkUrl, documentTypeId, language);
            try
            {
                DocumentRoot response =
                    _solmanApiService.GetSapSolManApi(externalSystem, csrfToken, cookies,
                        configStore).CreateDocumentAsync(externalSystem.SolManBranchId, documentTypeId, linkTitle,
                        linkUrl, language).Result;
                // Null-conditional access makes a response without a document yield null instead
                // of throwing.
                string documentId = response?.Document?.DocumentId;
                Log.Verbose("{method}: Finished creating document.", nameof(CreateDocument));
                return documentId;
            }
            catch (Exception)
            {
                try
                {
                    // The retry calls this class's GetAllSolutions, which logs and swallows its
                    // own errors, so the second create attempt runs even if that call fails.
                    GetAllSolutions(externalSystem, configStore);
                    DocumentRoot response =
                        _solmanApiService.GetSapSolManApi(externalSystem, csrfToken, cookies,
                            configStore).CreateDocumentAsync(externalSystem.SolManBranchId, documentTypeId, linkTitle,
                            linkUrl, language).GetAwaiter().GetResult();
                    string documentId = response?.Document?.DocumentId;
                    Log.Verbose("{method}: Finished creating document.", nameof(CreateDocument));
                    return documentId;
                }
                catch (ApiException exception)
                {
                    Dictionary<string, string> errorContent =
                        exception.GetContentAsAsync<Dictionary<string, string>>().Result;
                    string msg = string.Join("; ", errorContent.Values);
                    Log.Error("{method}: Error when creating document in SolMan. {msg}", nameof(CreateDocument),
                        msg + exception.Message + exception.InnerException?.Message);
                    throw;
                }
                catch (Exception exception)
                {
                    Log.Error("{method}: Error when creating document in SolMan. {msg}", nameof(CreateDocument),
                        (exception.Message + exception.InnerException?.Message));
                    throw;
                }
            }
        }

        public async Task<IEnumerable<DocumentTypes>> GetAllDocumentTypesAsync(ExternalSystemDataSolMan externalSystem,
            IConfigStore configStore)
        {
            try
            {

                // Document types are requested by solution ID rather than branch ID.
                DocumentTypesRoot documentTypesContainer =
                    await _solmanApiService.GetSapSolManApi(externalSystem, configStore).GetDocumentTypeAsync(externalSystem.SolManSolutionId);
                IEnumerable<DocumentTypes> documentTypes =
                    documentTypesContainer.D?.DocumentTypes;
                // A response without a D container gives an empty sequence rather than null;
                // errors, by contrast, are logged and rethrown.
                return documentTypes ?? Enumerable.Empty<DocumentTypes>();
            }
            catch (Exception e)
            {
                Log.Warning("{method}: Error getting branches from the SolMan solution( SolutionId='{solId}')! {msg}", nameof(GetAllDocumentTypesAsync),
                    externalSystem.SolManSolutionId, e.Message);
                throw;
            }
        }

        /// <summary>
        /// Looks up the branches of the configured solution through an OData filter, and turns
        /// every failure into an empty Branches object instead of rethrowing.
        /// </summary>
        public Branches GetAllBranchesForSolution(ExternalSystemDataSolMan externalSystem,
            IConfigStore configStore)
        {
            Log.Verbose("{method}: Started with parameter solutionId='{solutionId}'", nameof(GetAllBranchesForSolution),
                externalSystem.SolManSolutionId);
            try
            {
                // Single quotes in the solution ID are doubled, following OData string literal
                // escaping, so ab'c becomes SolutionId eq 'ab''c'; a null ID yields SolutionId eq
                // ''.
                string filter = "SolutionId eq '" + externalSystem.SolManSolutionId?.Replace("'", "''") +
                                "'";

                // GetAwaiter().GetResult() keeps a Refit ApiException unwrapped, so the first
                // catch below can read its response body.
                Branches solutionBranches =
                    _solmanApiService.GetSapSolManApi(externalSystem, configStore).GetAllBranchesForSolutionAsync(filter).GetAwaiter().GetResult();

                Log.Verbose("{method}: Finished.", nameof(GetAllBranchesForSolution));
                return solutionBranches;
            }
            catch (ApiException exception)
            {
                Dictionary<string, string> errorContent =
                    exception.GetContentAsAsync<Dictionary<string, string>>().Result;
                string msg = string.Join("; ", errorContent.Values);

                Log.Warning(
                    "{method}: Error getting branches from the SolMan solution( SolutionId='{solutionId}')! {msg}",
                    nameof(GetAllBranchesForSolution), externalSystem.SolManSolutionId,
                    msg + exception.Message + exception.InnerException?.Message);
                return new Branches();
            }
            catch (Exception e)
            {
                Log.Warning(
                    "{method}: Error getting branches from the SolMan solution( SolutionId='{solutionId}')! {msg}",
                    nameof(GetAllBranchesForSolution), externalSystem.SolManSolutionId, e.Message);
                return new Branches();
            }
        }

        public async Task<LogicalComponentGroupSetRoot> GetAllLogicalComponentGroupsAsync(ExternalSystemDataSolMan externalSystem,
            IConfigStore configStore)
        {
            try
            {
                // The client's result is returned as is, with no null handling; errors are logged
                // and rethrown.
                return await _solmanApiService.GetSapSolManApi(externalSystem, configStore).GetLogicalComponentGroupSetAsync(externalSystem.SolManSolutionId);
            }
            catch (Exception e)
            {
                Log.Warning("{method}: Error getting branches from the SolMan solution( SolutionId='{solId}')! {msg}", nameof(GetAllLogicalComponentGroupsAsync),
                    externalSystem.SolManSolutionId, e.Message);
                throw;
            }
        }

        /// <summary>
        /// Also serves as the pre-retry call in CreateDocument; every failure is logged and
        /// replaced by an empty Solutions object, so callers must not treat an empty result as
        /// proof that none exist.
        /// </summary>
        public Solutions GetAllSolutions(ExternalSystemDataSolMan externalSystem,
            IConfigStore configStore)
        {
            Log.Verbose("{method}: Started.", nameof(GetAllSolutions));
            try
            {
                Solutions solutions =
                    _solmanApiService.GetSapSolManApi(externalSystem, configStore).GetAllSolutionsAsync().Result;

                Log.Verbose("{method}: Finished.", nameof(GetAllSolutions));
                return solutions;
            }
            catch (Exception e)
            {
                Log.Warning("{method}: Error getting solutions from SolMan! {msg}", nameof(GetAllSolutions), e.Message);
                return new Solutions();
            }
        }

        public Scopes GetSolManScopes(ExternalSystemDataSolMan externalSystem,
            IConfigStore configStore)
        {
            Log.Verbose("{method}: Started getting scopes from the SolMan solution( SolutionId='{solutionId}').",
                nameof(GetSolManScopes),
                externalSystem.SolManSolutionId);
            try
            {
                // .Result wraps failures in an AggregateException, and that is what the catch
                // below logs and rethrows.
                ScopeSetRoot scopeSetRoot =
                    _solmanApiService.GetSapSolManApi(externalSystem, configStore).GetScopes(externalSystem.SolManSolutionId).Result;

                Log.Verbose("{method}: Finished getting scopes from the SolMan solution( SolutionId='{solutionId}').",
                    nameof(GetSolManScopes), externalSystem.SolManSolutionId);
                // Returns null when the response itself is null, and otherwise the Root property,
                // which may also be null.
                return scopeSetRoot?.Root;
            }
            catch (Exception exception)
            {
                Log.Error("{method}: Error getting scopes from the SolMan solution( SolutionId='{solutionId}')! {msg}",
                    nameof(GetSolManScopes), externalSystem.SolManSolutionId, exception.Message);
                throw;
            }
        }

        /// <summary>
        /// Serializes the structure once and then sends it to the branch, retrying the send once
        /// after requesting the solutions; the server's response object is returned untyped.
        /// </summary>
        public object UpdateSolManStructure(ExternalSystemDataSolMan externalSystem, JsonStructure jsonStructure, string token,
            string cookies, IConfigStore configStore)
        {
            Log.Information("{method}: Started with parameter branchId='{branchId}'.", nameof(UpdateSolManStructure),
                externalSystem.SolManBranchId);
            // Declared outside the try blocks so the single serialized payload can be reused by
            // both send attempts.
            string serializedJson = string.Empty;
            try
            {
                serializedJson =
                    _sapSerializer
                        .Serialize(jsonStructure);
                Log.Verbose("{method}: Serialization completed.", nameof(UpdateSolManStructure));
            }
            catch (Exception e)
            {
                // A serialization failure is rethrown before any request is made, so nothing is
                // sent to SolMan in that case.
                Log.Error("{method}: Serialization failed. {msg}", nameof(UpdateSolManStructure), e.Message);
                throw;
            }

            try
            {
                object response = _solmanApiService.GetSapSolManApi(externalSystem, token, cookies,
                    configStore).UpdateSolManStructureAsync(externalSystem.SolManBranchId, serializedJson).Result;
                Log.Information("{method}: Finished.", nameof(UpdateSolManStructure));

                return response;
            }
            catch (Exception e)
            {
                Log.Warning("{method}: Error updating the SolMan structure (first attempt). {msg}", nameof(UpdateSolManStructure),
                    e.Message);
                try
                {
                    // As in the read methods, the solutions list is requested before the one
                    // retry; a failure in this call leaves Wait throwing an AggregateException
                    // into the general handler.
                    _solmanApiService
                        .GetSapSolManApi(externalSystem, token, cookies, configStore).GetAllSolutionsAsync().Wait();
                    object response = _solmanApiService.GetSapSolManApi(externalSystem, token, cookies,
                        configStore).UpdateSolManStructureAsync(externalSystem.SolManBranchId, serializedJson).GetAwaiter().GetResult();
                    Log.Information("{method}: Finished.", nameof(UpdateSolManStructure));
                    return response;
                }
                catch (ApiException refitException)
                {
                    Dictionary<string, string> errorContent =
                        refitException.GetContentAsAsync<Dictionary<string, string>>().Result;
                    string msg = string.Join("; ", errorContent.Values);
                    Log.Error(
                        "{method}: Error updating the SolMan structure (second attempt). Problem in sending request to SolMan. {rftMsg}. Content: {cont}",
                        nameof(UpdateSolManStructure), (refitException.Message + refitException.InnerException?.Message), msg);
                    // Like GetAllStructure, this stores the joined server messages under
                    // "UserMessage" before rethrowing, so callers can surface them.
                    refitException.Data.Add("UserMessage", msg);
                    throw;
                }
                catch (Exception exception)
                {
                    Log.Error("{method}: Error updating the SolMan structure (second attempt). {msg}.", nameof(UpdateSolManStructure),
                        (exception.Message + exception.InnerException?.ToString()));
                    throw;
                }
            }
        }
    }
}
