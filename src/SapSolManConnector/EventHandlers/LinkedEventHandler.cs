/*
 * Handles the event raised when an external system is linked to a tenant storage. It reads the
 * connection attributes from the event and checks that five mandatory ones are filled. It then
 * writes each setting into the config store under a fixed prefix plus the tenant id, such as
 * solutionId_ followed by the tenant GUID. The token, update and unlink handlers read, rewrite or
 * remove these same keys, so the prefixes must stay in step with them. Any failure is caught and
 * returned as an error OperationResult instead of being thrown.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Primitives;
using Serilog;
using Serilog.Context;
using Symbio.Service.Core.ConfigStore;
using Symbio.Service.Core.Connector;
using Symbio.Service.Core.Events;

namespace SapSolManConnector.EventHandlers
{
    public class LinkedEventHandler : ILinkedEventHandler
    {
        private readonly IConfigStore _configStore;

        public LinkedEventHandler(IConfigStore configStore)
        {
            _configStore = configStore ?? throw new ArgumentNullException(nameof(configStore));
        }

        public OperationResult HandleEvent(ExternalSystemEvent linkedEvent, IDictionary<string, StringValues> headers)
        {
            Log.Information("{method}: Linking event STARTED.", "HandleEvent");

            var result = new OperationResult
            {
                Type = OperationResult.OperationResultType.Success
            };

            // Declared outside the try so the catch can name the tenant. If Storage.Id is null,
            // the keys are built with Guid.Empty.
            var tenantId = Guid.Empty;
            try
            {
                tenantId = linkedEvent.Data.Storage.Id ?? Guid.Empty;
                // Later log lines of this call carry the tenant id as the TenantId property.
                LogContext.PushProperty("TenantId", tenantId);

                // The service URL is not among the checked fields, so it is stored exactly as the
                // attribute returns it.
                var solmanServiceUrl = linkedEvent.Data.ExternalSystem.GetAttributeValue<string>("customSolmanServiceUrl");
                var solmanSolutionId = linkedEvent.Data.ExternalSystem.GetAttributeValue<string>("customSolmanSolution");
                var solmanBranchId = linkedEvent.Data.ExternalSystem.GetAttributeValue<string>("customSolmanBranch");
                var solmanUser = linkedEvent.Data.ExternalSystem.GetAttributeValue<string>("customSolmanUsername");
                var solmanPassword = linkedEvent.Data.ExternalSystem.GetAttributeValue<string>("customSolmanPassword");
                var solmanUrl = linkedEvent.Data.ExternalSystem.GetAttributeValue<string>("customSolmanUrl");
                // The three flags are read as bool and stored through ToString, that is as "True"
                // or "False".
                var solmanSyncProcessReferences = linkedEvent.Data.ExternalSystem.GetAttributeValue<bool>("customSolmanSyncProcessReferences");
                var solmanLegacySync = linkedEvent.Data.ExternalSystem.GetAttributeValue<bool>("customSolmanLegacySync");
                var solmanHttpHeaders = linkedEvent.Data.ExternalSystem.GetAttributeValue<string>("customSolmanHttpHeaders");
                // The external system's own id is stored under externalSystemId_. The update
                // handler finds linked tenants by searching the store for this value.
                var byConfigExternalSystemId = linkedEvent.Data.ExternalSystem.Id.ToString();
                var solmanGenerateDocLinks = linkedEvent.Data.ExternalSystem.GetAttributeValue<bool>("customSolmanGenerateDocLinks");
                var solmanLinkDocType = linkedEvent.Data.ExternalSystem.GetAttributeValue<string>("customSolmanLinkDocumentType");
                var solmanLanguage = linkedEvent.Data.ExternalSystem.GetAttributeValue<string>("customSolmanLanguage");

                // Validation runs before any write, so a missing field leaves the store unchanged.
                // The service URL, headers, link document type and language are optional.
                if (string.IsNullOrEmpty(solmanSolutionId) || string.IsNullOrEmpty(solmanBranchId) || string.IsNullOrEmpty(solmanUser) ||
                    string.IsNullOrEmpty(solmanPassword) || string.IsNullOrEmpty(solmanUrl))
                {
                    throw new ArgumentException("Mandatory fields are not maintained. Check your External System settings.");
                }

                // Each store call is waited for, so a failing write reaches the catch.
                _configStore.AddOrUpdateAsync("solutionId_" + tenantId, solmanSolutionId).Wait();
                _configStore.AddOrUpdateAsync("branchId_" + tenantId, solmanBranchId).Wait();
                _configStore.AddOrUpdateAsync("userName_" + tenantId, solmanUser).Wait();
                // Only the encrypted form is stored. The token handler reverses it with
                // PasswordUtility.Decrypt.
                _configStore.AddOrUpdateAsync("password_" + tenantId, PasswordUtility.Encrypt(solmanPassword)).Wait();
                // The url is stored with exactly one trailing slash.
                _configStore.AddOrUpdateAsync("solmanUrl_" + tenantId, solmanUrl.TrimEnd('/') + "/").Wait();
                _configStore.AddOrUpdateAsync("serviceUrl_" + tenantId, solmanServiceUrl).Wait();
                _configStore.AddOrUpdateAsync("syncReferences_" + tenantId, solmanSyncProcessReferences.ToString()).Wait();
                _configStore.AddOrUpdateAsync("legacyProcessSync_" + tenantId, solmanLegacySync.ToString()).Wait();
                _configStore.AddOrUpdateAsync("solmanHttpHeaders_" + tenantId, solmanHttpHeaders).Wait();
                _configStore.AddOrUpdateAsync("externalSystemId_" + tenantId, byConfigExternalSystemId).Wait();
                _configStore.AddOrUpdateAsync("generateDocLinks_" + tenantId, solmanGenerateDocLinks.ToString()).Wait();
                _configStore.AddOrUpdateAsync("symbioLinkDocType_" + tenantId, solmanLinkDocType).Wait();
                _configStore.AddOrUpdateAsync("solmanLanguage_" + tenantId, solmanLanguage).Wait();

                Log.Information("{method}: Linking event FINISHED.", "HandleEvent");
            }
            catch (Exception e)
            {
                // A Guid formatted with D prints in hyphenated form. Writes finished before the
                // failing step are not undone.
                var msg = $"Error on Linked-event for tenant '{tenantId:D}'";
                result.Type = OperationResult.OperationResultType.Error;
                result.Message = msg + ": " + e.Message;

                Log.Error("{method}: Linking event ERROR: {msg}.", "HandleEvent", result.Message);
            }

            return result;
        }
    }
}
