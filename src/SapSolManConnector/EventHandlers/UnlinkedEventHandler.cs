/*
 * Handles the event raised when an external system is unlinked by deleting a tenant's settings
 * from the config store one key at a time. Each key is a fixed prefix plus the tenant id. It is
 * checked with ExistsAsync before RemoveAsync, so absent keys are skipped rather than counted as
 * errors. Removal stops at the first key that still exists after a failed remove and reports
 * false, which HandleEvent returns as an error OperationResult. Keys removed before that point
 * stay removed, so a repeated unlink continues where the last one stopped.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.Primitives;
using Serilog;
using Serilog.Context;
using Symbio.Service.Core.ConfigStore;
using Symbio.Service.Core.Connector;
using Symbio.Service.Core.Events;

namespace SapSolManConnector.EventHandlers
{
    public class UnlinkedEventHandler : IUnlinkedEventHandler
    {
        private readonly IConfigStore _configStore;

        public UnlinkedEventHandler(IConfigStore configStore)
        {
            _configStore = configStore ?? throw new ArgumentNullException(nameof(configStore));
        }

        public OperationResult HandleEvent(ExternalSystemEvent unlinkedEvent, IDictionary<string, StringValues> headers)
        {
            Log.Information("HandleEvent: Unlink event STARTED.");

            // A missing Storage or a null Id yields a null or empty tenant id, which the removal
            // rejects, so the event ends with the error result. Exceptions thrown by the store are
            // not caught here and propagate out of HandleEvent.
            var result = RemoveConfigStoreSettingsAsync(_configStore, unlinkedEvent.Data.Storage?.Id.ToString()).Result;

            if (!result)
                return new OperationResult { Message = "Error updating config store", Type = OperationResult.OperationResultType.Error };

            Log.Information("HandleEvent: Unlink event FINISHED.");

            return new OperationResult { Message = "Ok", Type = OperationResult.OperationResultType.Success };
        }

        /// <summary>
        /// Static and internal, so it can be called with any IConfigStore without a handler
        /// instance. It returns true only when every listed key is either absent or removed.
        /// </summary>
        internal static async Task<bool> RemoveConfigStoreSettingsAsync(IConfigStore configStore, string tenantId)
        {
            LogContext.PushProperty("TenantId", tenantId);

            // A null, empty or whitespace id returns false before any store call, so a bare prefix
            // such as "solutionId_" is never touched.
            if (string.IsNullOrWhiteSpace(tenantId))
                return false;

            //remove all configStores
            var keyRemains = await configStore.ExistsAsync("solutionId_" + tenantId);
            // Every key below follows this pattern. keyRemains starts as the ExistsAsync result,
            // and if the key exists it becomes the negation of RemoveAsync. Trace: exists true and
            // remove true gives false, so the next key is checked. Exists true and remove false
            // gives true, so the method returns false. Exists false skips straight to the next
            // key.
            if (keyRemains)
                keyRemains = !await configStore.RemoveAsync("solutionId_" + tenantId);
            if (keyRemains)
                return false;

            keyRemains = await configStore.ExistsAsync("branchId_" + tenantId);
            if (keyRemains)
                keyRemains = !await configStore.RemoveAsync("branchId_" + tenantId);
            if (keyRemains)
                return false;

            keyRemains = await configStore.ExistsAsync("userName_" + tenantId);
            if (keyRemains)
                keyRemains = !await configStore.RemoveAsync("userName_" + tenantId);
            if (keyRemains)
                return false;

            keyRemains = await configStore.ExistsAsync("password_" + tenantId);
            if (keyRemains)
                keyRemains = !await configStore.RemoveAsync("password_" + tenantId);
            if (keyRemains)
                return false;

            // The order of keys matters only for which ones are already gone when a remove fails.
            keyRemains = await configStore.ExistsAsync("serviceUrl_" + tenantId);
            if (keyRemains)
                keyRemains = !await configStore.RemoveAsync("serviceUrl_" + tenantId);
            if (keyRemains)
                return false;

            // token_ is written by the token-created handler, not at link time.
            keyRemains = await configStore.ExistsAsync("token_" + tenantId);
            if (keyRemains)
                keyRemains = !await configStore.RemoveAsync("token_" + tenantId);
            if (keyRemains)
                return false;

            keyRemains = await configStore.ExistsAsync("externalSystemId_" + tenantId);
            if (keyRemains)
                keyRemains = !await configStore.RemoveAsync("externalSystemId_" + tenantId);
            if (keyRemains)
                return false;

            keyRemains = await configStore.ExistsAsync("solmanHttpHeaders_" + tenantId);
            if (keyRemains)
                keyRemains = !await configStore.RemoveAsync("solmanHttpHeaders_" + tenantId);
            if (keyRemains)
                return false;

            keyRemains = await configStore.ExistsAsync("generateDocLinks_" + tenantId);
            if (keyRemains)
                keyRemains = !await configStore.RemoveAsync("generateDocLinks_" + tenantId);
            if (keyRemains)
                return false;

            keyRemains = await configStore.ExistsAsync("symbioLinkDocType_" + tenantId);
            if (keyRemains)
                keyRemains = !await configStore.RemoveAsync("symbioLinkDocType_" + tenantId);
            if (keyRemains)
                return false;

            keyRemains = await configStore.ExistsAsync("solmanLanguage_" + tenantId);
            if (keyRemains)
                keyRemains = !await configStore.RemoveAsync("solmanLanguage_" + tenantId);
            if (keyRemains)
                return false;

            // solmanUrl_ is removed here, after the keys listed above it.
            keyRemains = await configStore.ExistsAsync("solmanUrl_" + tenantId);
            if (keyRemains)
                keyRemains = !await configStore.RemoveAsync("solmanUrl_" + tenantId);
            if (keyRemains)
                return false;

            // The source URL key is also written by the token-created handler.
            keyRemains = await configStore.ExistsAsync("symbioUrl_" + tenantId);
            if (keyRemains)
                keyRemains = !await configStore.RemoveAsync("symbioUrl_" + tenantId);
            if (keyRemains)
                return false;

            keyRemains = await configStore.ExistsAsync("syncReferences_" + tenantId);
            if (keyRemains)
                keyRemains = !await configStore.RemoveAsync("syncReferences_" + tenantId);
            if (keyRemains)
                return false;

            keyRemains = await configStore.ExistsAsync("legacyProcessSync_" + tenantId);
            if (keyRemains)
                keyRemains = !await configStore.RemoveAsync("legacyProcessSync_" + tenantId);
            if (keyRemains)
                return false;

            // Cookies_ and X-CSRF-Token_ are removed if they exist. Neither the link handler nor
            // the token handler writes them.
            keyRemains = await configStore.ExistsAsync("Cookies_" + tenantId);
            if (keyRemains)
                keyRemains = !await configStore.RemoveAsync("Cookies_" + tenantId);
            if (keyRemains)
                return false;

            keyRemains = await configStore.ExistsAsync("X-CSRF-Token_" + tenantId);
            if (keyRemains)
                keyRemains = !await configStore.RemoveAsync("X-CSRF-Token_" + tenantId);
            if (keyRemains)
                return false;

            keyRemains = await configStore.ExistsAsync("systemsRoot_" + tenantId);
            if (keyRemains)
                keyRemains = !await configStore.RemoveAsync("systemsRoot_" + tenantId);
            if (keyRemains)
                return false;

            // These two default process-step keys are filled by the token handler only when empty
            // or absent. Removing them lets a later link and token event create them anew.
            keyRemains = await configStore.ExistsAsync("DEFAULT_PROCESS_STEP_ORIGINAL_" + tenantId);
            if (keyRemains)
                keyRemains = !await configStore.RemoveAsync("DEFAULT_PROCESS_STEP_ORIGINAL_" + tenantId);
            if (keyRemains)
                return false;

            keyRemains = await configStore.ExistsAsync("DEFAULT_NON_SAP_PROCESS_STEP_ORIGINAL_" + tenantId);
            if (keyRemains)
                keyRemains = !await configStore.RemoveAsync("DEFAULT_NON_SAP_PROCESS_STEP_ORIGINAL_" + tenantId);
            if (keyRemains)
                return false;

            // The root keys from here on follow the same pattern. A failure on any of them still
            // leaves every key above already removed.
            keyRemains = await configStore.ExistsAsync("ROOT_" + tenantId);
            if (keyRemains)
                keyRemains = !await configStore.RemoveAsync("ROOT_" + tenantId);
            if (keyRemains)
                return false;

            keyRemains = await configStore.ExistsAsync("ROOTGRP_" + tenantId);
            if (keyRemains)
                keyRemains = !await configStore.RemoveAsync("ROOTGRP_" + tenantId);
            if (keyRemains)
                return false;

            keyRemains = await configStore.ExistsAsync("E2EROOT_" + tenantId);
            if (keyRemains)
                keyRemains = !await configStore.RemoveAsync("E2EROOT_" + tenantId);
            if (keyRemains)
                return false;

            keyRemains = await configStore.ExistsAsync("LIBROOT_" + tenantId);
            if (keyRemains)
                keyRemains = !await configStore.RemoveAsync("LIBROOT_" + tenantId);
            if (keyRemains)
                return false;

            keyRemains = await configStore.ExistsAsync("LIBROOTGRP_" + tenantId);
            if (keyRemains)
                keyRemains = !await configStore.RemoveAsync("LIBROOTGRP_" + tenantId);
            if (keyRemains)
                return false;

            keyRemains = await configStore.ExistsAsync("LIBPROCSTEPROOT_" + tenantId);
            if (keyRemains)
                keyRemains = !await configStore.RemoveAsync("LIBPROCSTEPROOT_" + tenantId);
            if (keyRemains)
                return false;

            keyRemains = await configStore.ExistsAsync("LIBPROCSTEPACHFOLDERGRP_" + tenantId);
            if (keyRemains)
                keyRemains = !await configStore.RemoveAsync("LIBPROCSTEPACHFOLDERGRP_" + tenantId);
            if (keyRemains)
                return false;

            // Reached only when no key remained after its check.
            return true;
        }
    }
}
