/*
 * Syncs one sub-process element from the Symbio side out to the SolMan side. The GET handler
 * rejects elements the facade does not report as sub-processes. It then shows a waiting message if
 * a sync for that element is still in progress, shows a stored result once, or renders the
 * sub-process page. The POST handler queues the element before the background task starts, so GETs
 * see it as in progress right away. The task then updates stereotypes and syncs the element with
 * its root path, storing the outcome under lastSyncInfoSubProcess_.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Symbio.Service.Core.ConfigStore;
using System.Collections.Concurrent;
using System.Globalization;
using System.Threading.Tasks;
using System.Text;
using System;
using Serilog.Context;
using SolManConnector.Models;
using SolManConnector.SapSolManBL.Facade;

namespace SolManConnector.Controllers
{
    public class SubProcessController : Controller
    {
        /// <summary>
        /// Keyed by "{tenantId}_{subProcessId}", so each sub-process of each tenant has its own
        /// pending-result flag. The byte value is ignored.
        /// </summary>
        private static ConcurrentDictionary<string, byte> _syncResults = new ConcurrentDictionary<string, byte>();
        private readonly IConfigStore _configStore;
        private readonly ISapBLFacade _facade;

        public SubProcessController(ISapBLFacade facade, IConfigStore configStore)
        {
            _facade = facade;
            _configStore = configStore;
        }

        [HttpGet("/tenant/{tenantId}/subProcess/{subProcessId}")]
        public IActionResult SubProcessSyncGet(string tenantId, string subProcessId)
        {
            LogContext.PushProperty("TenantId", tenantId);

            // Checked before anything else, so a non-sub-process element never reaches the
            // in-progress or result branches.
            bool isSubProcess = _facade.IsElementSubProcess(tenantId, subProcessId);
            if (!isSubProcess)
            {
                ResponseMessage invalidProcessTypeMessage = new ResponseMessage
                {
                    Message = "You can only choose the sub process element to synchronize to SAP Solution Manager."
                };

                return View("../Response", invalidProcessTypeMessage);
            }

            // The queue entry added by the POST handler is what makes this true while a sync is
            // running.
            bool alreadyInitiatedForSubProcess = _facade.IsSubProcessInProcessOfSynchronization(tenantId, subProcessId);
            if (alreadyInitiatedForSubProcess)
            {
                _syncResults.TryAdd($"{tenantId}_{subProcessId}", 0);

                StringBuilder sb = new StringBuilder();
                sb.Append("This sub process in currently being synchronized to SAP Solution Manager.");
                sb.Append("Please wait while the synchronization is finished before you start a new one.");

                ResponseMessage inProcessTypeMessage = new ResponseMessage
                {
                    Message = sb.ToString()
                };

                // Polls every 10 seconds until the facade no longer reports the sub-process as
                // being synchronized.
                Response.Headers.Add("Refresh", "10");
                return View("../Response", inProcessTypeMessage);
            }

            // the post request finished and an response message is waiting to be presented to the user
            if (_syncResults.TryRemove($"{tenantId}_{subProcessId}", out _))
            {
                ResponseMessage postResponseMessage = new ResponseMessage
                {
                    Message = _facade.GetSyncStatusFromConfigStore($"lastSyncInfoSubProcess_{subProcessId}")
                };
                return View("../Response", postResponseMessage);
            }

            // nothing running or to be presented, render the sub process view page.
            string lastSyncInfo = _facade.GetSyncStatusFromConfigStore($"lastSyncInfoSubProcess_{subProcessId}");
            ResponseMessage viewValue = new ResponseMessage
            {
                Message = lastSyncInfo,
            };
            return View("../SubProcessView", viewValue);
        }

        [HttpPost("/tenant/{tenantId}/subProcess/{subProcessId}")]
        [ProducesResponseType(StatusCodes.Status202Accepted)]
        public ActionResult SubProcessSyncPost(string tenantId, string subProcessId)
        {
            LogContext.PushProperty("TenantId", tenantId);

            // Queued on the request thread before Task.Run, so a GET arriving straight after this
            // returns already sees the sync in progress.
            _facade.QueueSubProcessSynchronization(tenantId, subProcessId);

            Task.Run(() =>
            {
                // The stereotype step runs first. If it fails, the library keys and the
                // sub-process key are all written, and the queue entry is removed here so the
                // element no longer reports as in progress.
                if (!_facade.InsertStereotypesToSymbio(null, tenantId))
                {
                    _configStore.AddOrUpdateAsync($"lastSyncInfoLibrary_{tenantId}", "Synchronization of library elements failed. Unable to update the Symbio stereotypes.");
                    _configStore.AddOrUpdateAsync($"lastSyncLibrary_{tenantId}", System.DateTime.UtcNow.ToString("dddd, dd MMMM yyyy HH:mm:ss", CultureInfo.InvariantCulture) ?? "");
                    _configStore.AddOrUpdateAsync($"lastSyncInfoSubProcess_{subProcessId}", $"Synchronization of the sub process to SAP Solution Manager failed. Unable to update the Symbio stereotypes, {System.DateTime.UtcNow.ToString("dddd, dd MMMM yyyy HH:mm:ss", CultureInfo.InvariantCulture)}");
                    _facade.DequeueSubProcessSynchronization(tenantId, subProcessId);
                    return;
                }

                // The facade's result text is stored with a UTC timestamp, in the form
                // "{syncResult}, {time}".
                string syncResult = _facade.SynchronizeElementWithRootPathToSolMan(tenantId, subProcessId);
                _configStore.AddOrUpdateAsync($"lastSyncInfoSubProcess_{subProcessId}", $"{syncResult}, {System.DateTime.UtcNow.ToString("dddd, dd MMMM yyyy HH:mm:ss", CultureInfo.InvariantCulture)}");
            });

            // Reloads after one second into the GET flow.
            Response.Headers.Add("Refresh", "1");
            return Accepted();
        }
    }
}
