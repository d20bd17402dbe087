/*
 * Handles the event raised when an external system's settings are edited. It finds the linked
 * tenants by looking up config keys whose value equals the system id, which the link handler
 * stored under externalSystemId_. For each tenant it rewrites eight settings from the event's
 * attributes. Success is the default result, and any exception inside the loop turns it into an
 * error OperationResult naming the last tenant reached. If no key matches, nothing is written and
 * the result stays Success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Primitives;
using Serilog;
using Serilog.Context;
using Symbio.Service.Core.ConfigStore;
using Symbio.Service.Core.Connector;
using Symbio.Service.Core.Events;

namespace SapSolManConnector.EventHandlers
{
    public class UpdatedEventHandler : IUpdatedEventHandler
    {
        private readonly IConfigStore _configStore;

        public UpdatedEventHandler(IConfigStore configStore)
        {
            _configStore = configStore ?? throw new ArgumentNullException(nameof(configStore));
        }

        public OperationResult HandleEvent(ExternalSystemUpdatedEvent updatedEvent, IDictionary<string, StringValues> headers)
        {
            Log.Information("{method}: Update event STARTED.", "HandleEvent");

            var result = new OperationResult
            {
                Type = OperationResult.OperationResultType.Success
            };

            // Returns each key whose stored value equals the system id.
            var keys = _configStore.FindByValueAsync(updatedEvent.Data.Id.ToString()).Result.ToList();

            var tenantId = string.Empty;
            try
            {
                foreach (var key in keys)
                {
                    // Stripping the prefix leaves the tenant id; for example, externalSystemId_abc
                    // gives abc.
                    tenantId = key.Replace("externalSystemId_", "");
                    // The using declaration pops the TenantId property at the end of each
                    // iteration, so each tenant's log lines carry only its own id.
                    using var tenantProperty = LogContext.PushProperty("TenantId", tenantId);

                    // Update configs...
                    var solmanSolutionId = updatedEvent.Data.GetAttributeValue<string>("customSolmanSolution");
                    var solmanBranchId = updatedEvent.Data.GetAttributeValue<string>("customSolmanBranch");
                    var solmanUser = updatedEvent.Data.GetAttributeValue<string>("customSolmanUsername");
                    var solmanPassword = updatedEvent.Data.GetAttributeValue<string>("customSolmanPassword");
                    var solmanUrl = updatedEvent.Data.GetAttributeValue<string>("customSolmanUrl");
                    var solmanSyncProcessReferences = updatedEvent.Data.GetAttributeValue<bool>("customSolmanSyncProcessReferences");
                    var solmanLegacySync = updatedEvent.Data.GetAttributeValue<bool>("customSolmanLegacySync");
                    var solmanHttpHeaders = updatedEvent.Data.GetAttributeValue<string>("customSolmanHttpHeaders");

                    // The attributes are the same for every key, so a missing field fails on the
                    // first tenant, before anything is written.
                    if (string.IsNullOrEmpty(solmanSolutionId) || string.IsNullOrEmpty(solmanBranchId) || string.IsNullOrEmpty(solmanUser) ||
                        string.IsNullOrEmpty(solmanPassword) || string.IsNullOrEmpty(solmanUrl))
                    {
                        throw new ArgumentException("Mandatory fields are not maintained. Check your External System settings.");
                    }

                    // Only these eight settings are rewritten. The service URL, doc-link flag,
                    // link document type, language and external system id keep their values from
                    // linking.
                    _configStore.AddOrUpdateAsync("solutionId_" + tenantId, solmanSolutionId).Wait();
                    _configStore.AddOrUpdateAsync("branchId_" + tenantId, solmanBranchId).Wait();
                    _configStore.AddOrUpdateAsync("userName_" + tenantId, solmanUser).Wait();
                    // Stored as at link time: the password encrypted, the URL with one trailing
                    // slash, the flags as "True" or "False".
                    _configStore.AddOrUpdateAsync("password_" + tenantId, PasswordUtility.Encrypt(solmanPassword)).Wait();
                    _configStore.AddOrUpdateAsync("solmanUrl_" + tenantId, solmanUrl.TrimEnd('/') + "/").Wait();
                    _configStore.AddOrUpdateAsync("syncReferences_" + tenantId, solmanSyncProcessReferences.ToString()).Wait();
                    _configStore.AddOrUpdateAsync("legacyProcessSync_" + tenantId, solmanLegacySync.ToString()).Wait();
                    _configStore.AddOrUpdateAsync("solmanHttpHeaders_" + tenantId, solmanHttpHeaders).Wait();
                }

                Log.Information("{method}: Update event FINISHED.", "HandleEvent");
            }
            catch (Exception e)
            {
                // tenantId is a string here, so the D format has no effect and the id appears as
                // cut from the key. Tenants updated before the failure keep their new values.
                var msg = $"Error on Update-event for tenant '{tenantId:D}'";
                result.Type = OperationResult.OperationResultType.Error;
                result.Message = msg + ": " + e.Message;

                Log.Error("{method}: Update event ERROR: {msg}.", "HandleEvent", result.Message);
            }

            return result;
        }
    }
}
