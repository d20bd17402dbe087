/*
 * Handles the event raised when an access token is created for a tenant. It stores the token and
 * source URL, then rebuilds the connection data from the settings the link handler saved. Next the
 * facade loads the remote structure and saves its root ids, and stereotypes and logical component
 * groups are inserted. All these steps share one systemData object, which each step fills further
 * before passing it on. Failures anywhere, including running out of insert retries, are caught in
 * HandleEvent and returned as an error OperationResult.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using Microsoft.Extensions.Primitives;
using Serilog;
using Serilog.Context;
using Symbio.Service.Core.ConfigStore;
using Symbio.Service.Core.Connector;
using Symbio.Service.Core.Events;
using SolManConnector.SapSolManService.HelperServices;
using SolManConnector.SapSolManBL.Facade;
using SolManConnector.SapSolManService.Model.SymbioExportStructure;
using SolManConnector.SymbioServiceBL;
using JsonStructure = SolManConnector.SapSolManService.Model.SymbioExportStructure.JsonStructure;
using ExternalSystemDataSolMan = SolManConnector.SapSolManBL.ExternalSystemDataSolMan;
using LogicalComponentGroupExport = SolManConnector.SapSolManBL.ExportBL.LibraryExportBL.LogicalComponentGroupExport;

namespace SapSolManConnector.EventHandlers
{
    public class TokenCreatedEventHandler : ITokenCreatedEventHandler
    {
        private readonly IConfigStore _configStore;
        private readonly ISapBLFacade _facade;
        private readonly ISymbioRestBL _symbioRestBl;

        public TokenCreatedEventHandler(IConfigStore configStore, ISapBLFacade facade, ISymbioRestBL symbioRestBl)
        {
            _configStore = configStore ?? throw new ArgumentNullException(nameof(configStore));
            _facade = facade ?? throw new ArgumentNullException(nameof(facade));
            _symbioRestBl = symbioRestBl ?? throw new ArgumentNullException(nameof(symbioRestBl));
        }

        public OperationResult HandleEvent(TokenCreatedEvent tokenCreatedEvent, IDictionary<string, StringValues> headers)
        {
            Log.Information("{method}: CreateToken event STARTED.", "HandleEvent");

            var result = new OperationResult
            {
                Type = OperationResult.OperationResultType.Success
            };

            var tenantId = string.Empty;
            // Collects the token, tenant and connection values that every facade call below
            // receives.
            var systemData = new ExternalSystemDataSolMan();
            try
            {
                // The id is taken from the attribute's invariant-culture entry, whose LCID is 127.
                var tokenId = tokenCreatedEvent.Data.AuthorizationToken.Attributes["id"][CultureInfo.InvariantCulture.LCID];
                systemData.SymbioToken = Convert.ToString(tokenId);

                tenantId = Convert.ToString(tokenCreatedEvent.Data.Storage.Id);
                systemData.SymbioTenantId = tenantId;
                LogContext.PushProperty("TenantId", tenantId);

                // The token is saved before any setting is read, so it stays stored even if a
                // later step fails.
                _configStore.AddOrUpdateAsync("token_" + tenantId, tokenId.ToString()).Wait();

                var solmanBranchId = _configStore.GetAsync("branchId_" + tenantId).Result;
                var solmanSolutionId = _configStore.GetAsync("solutionId_" + tenantId).Result;
                // Every occurrence of "custom" is removed; for example, customABC becomes ABC. If
                // the store returns null for either setting, Replace throws and the event ends in
                // the catch.
                systemData.SolManSolutionId = solmanSolutionId.Replace("custom", "");
                systemData.SolManBranchId = solmanBranchId.Replace("custom", "");
                systemData.SolManUsername = _configStore.GetAsync("userName_" + tenantId).Result;
                var solmanPassword = _configStore.GetAsync("password_" + tenantId).Result;
                // Reverses the encryption applied when the link or update handler stored the
                // password.
                systemData.SolManPassword = PasswordUtility.Decrypt(solmanPassword);
                systemData.SolManApiUrl = _configStore.GetAsync("solmanUrl_" + tenantId).Result;
                systemData.ServiceUrl = _configStore.GetAsync("serviceUrl_" + tenantId).Result;
                // The event source becomes the base URL for calls back to the token's API and is
                // also kept in the store.
                systemData.SymbioApiUrl = tokenCreatedEvent.Source;

                _configStore.AddOrUpdateAsync("symbioUrl_" + tenantId, tokenCreatedEvent.Source).Wait();

                // The returned root is used only to save its structure ids before the insert steps
                // run.
                var root = _facade.GetWholeStructure(systemData);

                _facade.SaveRootStructureIds(systemData, root);

                AddDummyElementsToConfigStore(systemData);

                ExecuteActionsOnTokenCreated(systemData);
            }
            catch (Exception e)
            {
                var msg = "Error on Token-event for tenant '" + tenantId + "'";
                result.Type = OperationResult.OperationResultType.Error;
                result.Message = msg + ": " + e.Message;

                Log.Error("{method}: CreateToken event ERROR. {msg}", "HandleEvent", result.Message);
            }

            return result;
        }

        /// <summary>
        /// Stores each default process-step id only when its key is empty or absent, so later token
        /// events keep values already saved. Each id comes from IdentityManager with a fixed GUID
        /// string.
        /// </summary>
        private void AddDummyElementsToConfigStore(ExternalSystemDataSolMan systemData)
        {
            var defaultProcessStepOriginal = _configStore.GetAsync("DEFAULT_PROCESS_STEP_ORIGINAL_" + systemData.SymbioTenantId)
                .Result;
            var defaultNonSapStepOriginal = _configStore.GetAsync("DEFAULT_NON_SAP_PROCESS_STEP_ORIGINAL_" + systemData.SymbioTenantId)
                .Result;

            // Create a dummy SAP DEFAULT link transformation.
            if (string.IsNullOrEmpty(defaultProcessStepOriginal))
            {
                var defaultSapElementId = IdentityManager.GetSolManIds("91cd2622-5081-4795-88f5-a64e2a1cf496", "GUID", 22);
                _configStore.AddOrUpdateAsync("DEFAULT_PROCESS_STEP_ORIGINAL_" + systemData.SymbioTenantId, defaultSapElementId).Wait();
            }

            // Create a dummy NON-SAP DEFAULT link transformation.
            if (string.IsNullOrEmpty(defaultNonSapStepOriginal))
            {
                var defaultNonSapElementId = IdentityManager.GetSolManIds("a0391dc4-b88b-4f19-8bd7-9d4cbf157a35", "GUID", 22);
                _configStore.AddOrUpdateAsync("DEFAULT_NON_SAP_PROCESS_STEP_ORIGINAL_" + systemData.SymbioTenantId, defaultNonSapElementId).Wait();
            }
        }

        /// <summary>
        /// Makes up to five rounds, each starting with a 3000 ms pause. The first try therefore
        /// comes after three seconds, and the pauses total at most fifteen seconds. Each round
        /// reloads the mandatory languages and default data culture before inserting stereotypes.
        /// </summary>
        private void ExecuteActionsOnTokenCreated(ExternalSystemDataSolMan systemData)
        {
            for (var i = 0; i < 5; i++)
            {
                Thread.Sleep(3000);

                systemData.MandatoryLanguages = _symbioRestBl.GetMandatoryLanguagesId(systemData.SymbioApiUrl, systemData.SymbioToken,
                    out var defaultDataCulture);
                systemData.DefaultDataCulture = defaultDataCulture;

                var stereotypesInserted = _facade.InsertStereotypesToSymbio(systemData);

                // Method InsertStereotypesToSymbio works in async way. We need to make the next methods to finish only if stereotypes have been inserted
                if (stereotypesInserted)
                {
                    // Once stereotypes succeed, the group insert is tried up to five times with no
                    // pause, and success ends the method. If all five fail, the next outer round
                    // inserts stereotypes again, so the group insert can run up to 25 times in
                    // all.
                    for (int j = 0; j < 5; j++)
                    {
                        // Logged on every inner try, so it can appear several times in one round.
                        Log.Information("{method}: Stereotypes inserted!", "HandleEvent");

                        var logicalComponentGroupsInserted = _facade.InsertLibraryElements<LogicalComponentGroupExport>(systemData);

                        if (logicalComponentGroupsInserted)
                        {
                            Log.Information("{method}: Logical Component Groups inserted!", "HandleEvent");

                            return;
                        }
                    }
                }
            }

            // Reached only when no round inserted both stereotypes and logical component groups;
            // the event then reports the error.
            Log.Error("{method}: There was an error inserting stereotypes from SolMan to Symbio.", "ExecuteActionsOnTokenCreated");
            throw new InvalidOperationException("There was an error inserting stereotypes from SolMan to Symbio.");
        }
    }
}
