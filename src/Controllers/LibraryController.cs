/*
 * Shows and starts the library-element sync for one tenant id. The GET handler is a status page:
 * it first checks whether a scope or library sync is running. If one is, it shows a message and
 * asks the browser to reload every 10 seconds. Otherwise it shows a stored result once, or the
 * library page built from three config-store keys. The POST handler starts the sync on a
 * background task and returns 202 straight away. That task writes the same config-store keys the
 * GET handler reads back.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Symbio.Service.Core.ConfigStore;
using System.Collections.Concurrent;
using System.Globalization;
using System.Threading.Tasks;
using Serilog.Context;
using SolManConnector.Models;
using SolManConnector.SapSolManBL.Facade;

namespace SolManConnector.Controllers
{
    public class LibraryController : Controller
    {
        /// <summary>
        /// Static, so it lasts across requests even though a new controller is built for each one.
        /// It is used as a set of tenant ids (the byte value is ignored). An id is added when a GET
        /// sees a sync running, which means the next idle GET should show the stored result
        /// message.
        /// </summary>
        private static ConcurrentDictionary<string, byte> _syncResults = new ConcurrentDictionary<string, byte>();
        private readonly IConfigStore _configStore;
        private readonly ISapBLFacade _facade;

        public LibraryController(ISapBLFacade facade, IConfigStore configStore)
        {
            _facade = facade;
            _configStore = configStore;
        }

        [HttpGet("/libraries/{id}")]
        public IActionResult LibrarySync(string id)
        {
            // Adds TenantId to the Serilog log context, so log events written later on this flow
            // carry the tenant.
            LogContext.PushProperty("TenantId", id);

            // The null-conditional checks below treat a null state info as "not running".
            SolManSyncStateInfo scopeSyncInfo = _facade.GetSyncStatus($"statusScope_{id}");
            SolManSyncStateInfo librarySyncInfo = _facade.GetSyncStatus($"statusLibrary_{id}");

            // a scope sync in in progress, we need to inform the user and stop here
            if (scopeSyncInfo?.SyncState == SyncState.InProcess)
            {
                // Marks the tenant so the GET after the sync ends shows the result. TryAdd leaves
                // an existing entry as it is.
                _syncResults.TryAdd(id, 0);
                ResponseMessage responseM = new ResponseMessage
                {
                    Message = $"Synchronization of the scope {scopeSyncInfo.ScopeName} is still in progress! ({scopeSyncInfo.SyncTime.ToString("dddd, dd MMMM yyyy HH:mm:ss", CultureInfo.InvariantCulture)})"
                };

                // Makes the browser reload this page every 10 seconds, so it keeps polling until
                // no sync is reported as running.
                Response.Headers.Add("Refresh", "10");
                return View("../Response", responseM);
            }

            // a library sync in in progress, we need to inform the user and stop here
            if (librarySyncInfo?.SyncState == SyncState.InProcess)
            {
                _syncResults.TryAdd(id, 0);
                ResponseMessage responseM = new ResponseMessage
                {
                    Message = $"Synchronization of the SAP Library elements is still in progress! ({librarySyncInfo.SyncTime.ToString("dddd, dd MMMM yyyy HH:mm:ss", CultureInfo.InvariantCulture)})"
                };

                Response.Headers.Add("Refresh", "10");
                return View("../Response", responseM);
            }

            // the post request finished and an response message is waiting to be presented to the user
            if (_syncResults.TryRemove(id, out _))
            {
                ResponseMessage postResponseMessage = new ResponseMessage
                {
                    Message = _facade.GetSyncStatusFromConfigStore($"lastSyncInfoLibrary_{id}")
                };
                return View("../Response", postResponseMessage);
            }

            // nothing running or to be presented, render the elements selection page.
            string lastSuccess = _facade.GetSyncStatusFromConfigStore($"lastSucessSyncLibrary_{id}");
            string lastSync = _facade.GetSyncStatusFromConfigStore($"lastSyncLibrary_{id}");
            string lastInfo = _facade.GetSyncStatusFromConfigStore($"lastSyncInfoLibrary_{id}");
            ScopeSelection viewValue = new ScopeSelection()
            {
                LastSuccessSync = lastSuccess,
                LastSync = lastSync,
                LastSyncInfo = lastInfo
            };
            return View("../LibraryView", viewValue);
        }

        [HttpPost("/libraries/{id}")]
        [ProducesResponseType(StatusCodes.Status202Accepted)]
        public IActionResult LibrarySyncResponse(string id)
        {
            LogContext.PushProperty("TenantId", id);
            // Runs without being awaited, so the 202 is sent before the sync ends. The steps run
            // in order: stereotypes first, then global elements. The first step that fails writes
            // the info text and lastSyncLibrary_, then stops without touching
            // lastSucessSyncLibrary_.
            Task.Run(() =>
            {
                if (!_facade.InsertStereotypesToSymbio(null, id))
                {
                    // The time is written in UTC with the invariant culture: full weekday,
                    // two-digit day, full month name, four-digit year, then 24-hour time.
                    _configStore.AddOrUpdateAsync($"lastSyncInfoLibrary_{id}", "Synchronization of library elements failed. Unable to update the Symbio stereotypes.");
                    _configStore.AddOrUpdateAsync($"lastSyncLibrary_{id}", System.DateTime.UtcNow.ToString("dddd, dd MMMM yyyy HH:mm:ss", CultureInfo.InvariantCulture) ?? "");
                    return;
                }

                if (!_facade.UpdateGlobalElements(id))
                {
                    _configStore.AddOrUpdateAsync($"lastSyncInfoLibrary_{id}", "Synchronization of library elements failed.");
                    _configStore.AddOrUpdateAsync($"lastSyncLibrary_{id}", System.DateTime.UtcNow.ToString("dddd, dd MMMM yyyy HH:mm:ss", CultureInfo.InvariantCulture) ?? "");
                    return;
                }

                // Only reached when both steps return true. The last-success value gets " -
                // Success" added to the same timestamp format.
                _configStore.AddOrUpdateAsync($"lastSyncLibrary_{id}", System.DateTime.UtcNow.ToString("dddd, dd MMMM yyyy HH:mm:ss", CultureInfo.InvariantCulture) ?? "");
                _configStore.AddOrUpdateAsync($"lastSucessSyncLibrary_{id}", $"{System.DateTime.UtcNow.ToString("dddd, dd MMMM yyyy HH:mm:ss", CultureInfo.InvariantCulture)} - Success");
                _configStore.AddOrUpdateAsync($"lastSyncInfoLibrary_{id}", "Synchronization of library elements finished with success.");
            });

            // Reloads the page after one second. The browser then lands on the GET status flow
            // above.
            Response.Headers.Add("Refresh", "1");
            return Accepted();
        }
    }
}
