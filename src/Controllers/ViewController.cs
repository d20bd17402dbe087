/*
 * Serves the tenant's scope sync web page. The GET action checks the scope sync status and then
 * the library sync status, both read by prefixed keys. While either sync runs, it shows a message
 * that reloads every 10 seconds and marks the tenant in a static set. Once neither runs, the first
 * GET that clears the mark shows the last sync result, and later GETs show the scope dropdown with
 * the stored last-sync values. The POST action starts the stereotype insert and the scope sync on
 * a background task, writes the outcome text to the config store, and answers 202 at once.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Serilog.Context;
using Symbio.Service.Core.ConfigStore;
using SolManConnector.Models;
using SolManConnector.SapSolManBL.Facade;
using SolManConnector.SapSolManService.Constants;

namespace SolManConnector.Controllers
{
    public class ViewController : Controller
    {
        /// <summary>
        /// Relative view path shared by every plain message page this controller renders.
        /// </summary>
        private const string RESPONSE = "../Response";

        private readonly IConfigStore _configStore;
        private readonly ISapBLFacade _facade;

        /// <summary>
        /// Static so it outlives each controller instance; it holds tenant ids whose page showed a
        /// running sync, so the next GET after the sync ends shows its result once. Concurrent, since
        /// requests of any tenants reach it from several threads at once.
        /// </summary>
        private static ConcurrentDictionary<string, byte> _syncResults = new ConcurrentDictionary<string, byte>();

        public ViewController(ISapBLFacade facade, IConfigStore configStore)
        {
            this._facade = facade;
            this._configStore = configStore;
        }

        [HttpGet("/scope/{id}")]
        public IActionResult ScopeSelection(string id)
        {
            LogContext.PushProperty("TenantId", id);

            // Keys are prefix plus tenant id, so tenant "t1" reads "statusScope_t1" and
            // "statusLibrary_t1". A null status makes the checks below false, so it counts as not
            // running.
            var scopeSyncState = this._facade.GetSyncStatus(ConfigStorePrefix.STATUSSCOPE + id);
            var libSyncState = this._facade.GetSyncStatus(ConfigStorePrefix.STATUSLIBRARY + id);

            // The scope check comes first, so when both syncs run the scope message wins and the
            // library status goes unreported.
            if (scopeSyncState?.SyncState == SyncState.InProcess)
            {
                // TryAdd ignores a tenant that is already present, so repeated refreshes during
                // one sync leave a single mark.
                _syncResults.TryAdd(id, 0);

                var model = new ResponseMessage()
                {
                    Message = "Synchronization of the scope " + scopeSyncState.ScopeName
                              + " is still in progress! ("
                              + scopeSyncState.SyncTime.ToString("dddd, dd MMMM yyyy HH:mm:ss",
                                  CultureInfo.InvariantCulture) + ")"
                };
                // The Refresh header makes the browser reload this page every 10 seconds, so it
                // keeps polling until no sync is in progress.
                this.Response.Headers.Add("Refresh", "10");
                return this.View(RESPONSE, model);
            }

            if (libSyncState?.SyncState == SyncState.InProcess)
            {
                _syncResults.TryAdd(id, 0);

                var model = new ResponseMessage()
                {
                    Message = "Synchronization of the SAP Library elements is still in progress! ("
                              + libSyncState.SyncTime.ToString("dddd, dd MMMM yyyy HH:mm:ss", CultureInfo.InvariantCulture) + ")"
                };
                this.Response.Headers.Add("Refresh", "10");
                return this.View(RESPONSE, model);
            }

            // Shows the last sync info once: only the request that removes the id shows it, and the
            // next GET shows the scope selection again.
            if (_syncResults.TryRemove(id, out _))
            {
                // This is the text the POST's background task last wrote under this key: either
                // the sync result or the stereotype failure message, each with a UTC time.
                var model = new ResponseMessage()
                {
                    Message = this._facade.GetSyncStatusFromConfigStore(
                        ConfigStorePrefix.LAST_SYNC_INFO_SCOPE + id)
                };
                return this.View(RESPONSE, model);
            }

            var scopes = this._facade.GetSolManScopes(id);

            // Of these three keys, this controller writes only the last sync info one.
            var lastSuccessSync = this._facade.GetSyncStatusFromConfigStore(ConfigStorePrefix.LAST_SUCCESS_SYNC_SCOPE + id);
            var lastSync = this._facade.GetSyncStatusFromConfigStore(ConfigStorePrefix.LAST_SYNC_SCOPE + id);
            var lastSyncInfo = this._facade.GetSyncStatusFromConfigStore(ConfigStorePrefix.LAST_SYNC_INFO_SCOPE + id);
            var scopeModel = new ScopeSelection(scopes)
            {
                LastSuccessSync = lastSuccessSync,
                LastSync = lastSync,
                LastSyncInfo = lastSyncInfo
            };
            return this.View("../ScopeSelection", scopeModel);
        }

        [HttpPost("/scope/{id}")]
        [ProducesResponseType(StatusCodes.Status202Accepted)]
        public ActionResult ScopeSelection(ScopeSelection scope, string id)
        {
            LogContext.PushProperty("TenantId", id);

            // A missing model or a null selection stops here with a message page and starts no
            // background work; this path returns a view rather than 202.
            if (scope?.SelectedScope == null)
            {
                return this.View(RESPONSE, new ResponseMessage()
                {
                    Message = "You have not selected a scope! Please try again with a scope selected from the dropdown menu."
                });
            }

            // The task is discarded, so the response returns without waiting and nothing thrown
            // inside it reaches this request.
            _ = Task.Run(() =>
            {

                // Stereotypes must exist before the structure sync; on failure the library info
                // and time and the scope info are stored and the scope sync is skipped.
                if (!_facade.InsertStereotypesToSymbio(null, id))
                {
                    // The library time is stored under its own key, while the scope info carries
                    // its time inside the message text.
                    this._configStore.AddOrUpdateAsync(ConfigStorePrefix.LAST_SYNC_INFO_LIBRARY + id,
                        "Synchronization of library elements failed. Unable to update the Symbio stereotypes.");
                    this._configStore.AddOrUpdateAsync(ConfigStorePrefix.LAST_SYNC_LIBRARY + id, DateTime.UtcNow.ToString("dddd, dd MMMM yyyy HH:mm:ss", CultureInfo.InvariantCulture) ?? "");
                    this._configStore.AddOrUpdateAsync(ConfigStorePrefix.LAST_SYNC_INFO_SCOPE + id, $"Synchronization of the scope {scope.SelectedScope} failed. Unable to update the Symbio stereotypes, {DateTime.UtcNow.ToString("dddd, dd MMMM yyyy HH:mm:ss", CultureInfo.InvariantCulture)}");
                    return;
                }

                // The facade's result string is stored with the UTC finish time appended, so a
                // result "R" becomes "R, " followed by the formatted time, which the next GET
                // after the sync shows once.
                var result = this._facade
                    .SynchronizeStructureFromSolManScopeToSymbio(id, scope.SelectedScope);

                this._configStore.AddOrUpdateAsync(ConfigStorePrefix.LAST_SYNC_INFO_SCOPE + id, $"{result}, {DateTime.UtcNow.ToString("dddd, dd MMMM yyyy HH:mm:ss", CultureInfo.InvariantCulture)}");
            });

            // Asks the client to reload after one second so the page can move on to progress or
            // result; Accepted answers status 202.
            this.Response.Headers.Add("Refresh", "1");
            return this.Accepted();
        }
    }
}
