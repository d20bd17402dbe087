/*
 * Lists the scopes a tenant can sync and starts a sync of the chosen scope's non-best-practice
 * processes. The GET handler checks, in order, for a running scope sync, a running library sync
 * and a pending result message. Only when none applies does it load the scopes from the facade and
 * render the selection page. The POST handler checks that a scope was chosen, then runs the sync
 * on a background task and returns 202. The task stores the result text with a UTC timestamp under
 * lastSyncInfoScope_, which the GET handler later shows.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Symbio.Service.Core.ConfigStore;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using System;
using Serilog.Context;
using SolManConnector.Models;
using SolManConnector.SapSolManBL.Facade;

namespace SolManConnector.Controllers
{
    public class NonBestPracticeScopeController : Controller
    {
        /// <summary>
        /// Static set of tenant ids whose next idle GET should show the stored scope result. It is
        /// separate from the set used by the library controller, but both read the same
        /// statusScope_ and statusLibrary_ states.
        /// </summary>
        private static ConcurrentDictionary<string, byte> _syncResults = new ConcurrentDictionary<string, byte>();
        private readonly IConfigStore _configStore;
        private readonly ISapBLFacade _facade;

        public NonBestPracticeScopeController(ISapBLFacade facade, IConfigStore configStore)
        {
            _facade = facade;
            _configStore = configStore;
        }

        [HttpGet("/tenant/{tenantId}/category/{categoryId}")]
        public IActionResult ScopeSelection(string tenantId, string categoryId)
        {
            try
            {
                LogContext.PushProperty("TenantId", tenantId);

                SolManSyncStateInfo scopeSyncInfo = _facade.GetSyncStatus($"statusScope_{tenantId}");
                SolManSyncStateInfo librarySyncInfo = _facade.GetSyncStatus($"statusLibrary_{tenantId}");

                // a scope sync in in progress, we need to inform the user and stop here
                if (scopeSyncInfo?.SyncState == SyncState.InProcess)
                {
                    // Flags the tenant so that, once the scope sync ends, the next GET shows
                    // lastSyncInfoScope_ instead of the selection page.
                    _syncResults.TryAdd(tenantId, 0);

                    ResponseMessage responseM = new ResponseMessage
                    {
                        Message = $"Synchronization of the scope {scopeSyncInfo.ScopeName} is still in progress! ({scopeSyncInfo.SyncTime.ToString("dddd, dd MMMM yyyy HH:mm:ss", CultureInfo.InvariantCulture)})"
                    };

                    // The browser reloads every 10 seconds while a sync is reported as running.
                    Response.Headers.Add("Refresh", "10");
                    return View("../Response", responseM);
                }

                // a library sync in in progress, we need to inform the user and stop here
                if (librarySyncInfo?.SyncState == SyncState.InProcess)
                {
                    // A running library sync also blocks scope selection.
                    _syncResults.TryAdd(tenantId, 0);

                    ResponseMessage responseM = new ResponseMessage
                    {
                        Message = $"Synchronization of the SAP Library elements is still in progress! ({librarySyncInfo.SyncTime.ToString("dddd, dd MMMM yyyy HH:mm:ss", CultureInfo.InvariantCulture)})"
                    };

                    Response.Headers.Add("Refresh", "10");
                    return View("../Response", responseM);
                }

                // the post request finished and an response message is waiting to be presented to the user
                if (_syncResults.TryRemove(tenantId, out _))
                {
                    ResponseMessage postResponseMessage = new ResponseMessage
                    {
                        Message = _facade.GetSyncStatusFromConfigStore($"lastSyncInfoScope_{tenantId}")
                    };
                    return View("../Response", postResponseMessage);
                }

                // nothing running or to be presented, render the scoped selection page.
                Dictionary<string, string> scopes = _facade.GetSolManScopes(tenantId);
                string lastSuccess = _facade.GetSyncStatusFromConfigStore($"lastSucessSyncScope_{tenantId}");
                string lastSync = _facade.GetSyncStatusFromConfigStore($"lastSyncScope_{tenantId}");
                string lastInfo = _facade.GetSyncStatusFromConfigStore($"lastSyncInfoScope_{tenantId}");
                ScopeSelection viewValue = new ScopeSelection(scopes)
                {
                    LastSuccessSync = lastSuccess,
                    LastSync = lastSync,
                    LastSyncInfo = lastInfo
                };
                return View("../NonBestPracticeScopeSelection", viewValue);
            }
            catch (Exception ex)
            {
                // Flags the tenant after an error too. The next GET without an error then shows
                // the stored lastSyncInfoScope_ text instead of the selection page.
                _syncResults?.TryAdd(tenantId, 0);

                ResponseMessage responseM = new ResponseMessage
                {
                    Message = $"Unexpected error occurred: {ex.Message + ex.InnerException?.Message})"
                };

                return View("../Response", responseM);
            }
        }

        /// <summary>
        /// Same route as the GET overload. The HTTP verb picks the action, and the scope parameter
        /// is bound from the posted form.
        /// </summary>
        [HttpPost("/tenant/{tenantId}/category/{categoryId}")]
        [ProducesResponseType(StatusCodes.Status202Accepted)]
        public ActionResult ScopeSelection(ScopeSelection scope, string tenantId, string categoryId)
        {
            LogContext.PushProperty("TenantId", tenantId);
            // A null model and a model with no SelectedScope both produce this message, and no
            // sync is started.
            if (scope?.SelectedScope == null)
            {
                return View("../Response", new ResponseMessage { Message = "You have not selected a scope! Please try again with a scope selected from the dropdown menu." });
            }

            // Not awaited, so the request returns before the sync ends. Only the info key is
            // written here.
            Task.Run(() =>
            {
                string syncResult = _facade.SynchronizeNonBestPracticeProcessesFromSolManScopeToSymbio(tenantId, scope.SelectedScope, categoryId);
                // Stored as "{syncResult}, {UTC time}", using the same invariant date format as
                // the other keys.
                _configStore.AddOrUpdateAsync($"lastSyncInfoScope_{tenantId}", $"{syncResult}, {System.DateTime.UtcNow.ToString("dddd, dd MMMM yyyy HH:mm:ss", CultureInfo.InvariantCulture)}");
            });

            // Reloads after one second, which sends the browser through the GET status checks.
            Response.Headers.Add("Refresh", "1");
            return Accepted();
        }
    }
}
