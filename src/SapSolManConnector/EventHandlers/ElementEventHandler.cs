/*
 * Routes element events for a tenant to SAP Solution Manager operations and reports each outcome
 * as an OperationResult. HandleEvent first loads the tenant's SolMan connection settings from the
 * configuration store into an ExternalSystemDataSolMan, decrypting the stored password with
 * PasswordUtility. It then dispatches on the event type: a sub-process deletion goes through the
 * facade synchronously, while manual requests and workflow state changes hand their sync work to
 * background tasks. For manual events a request header picks the action, and the library sync path
 * fetches the whole structure before updating global elements.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Primitives;
using Symbio.Service.Core.ConfigStore;
using Symbio.Service.Core.Connector;
using Symbio.Service.Core.Events;
using SolManConnector.SapSolManBL;
using SolManConnector.SapSolManBL.Facade;
using Serilog;

namespace SapSolManConnector.EventHandlers
{
    /// <summary>
    /// Keeps no per-event state in fields, so each call builds its own systemData from the config
    /// store.
    /// </summary>
    public class ElementEventHandler : IElementEventHandler
    {
        /// <value> Represents the configuration store. </value>
        private readonly IConfigStore _configStore;
        /// <summary>
        /// Facade through which this handler removes elements, synchronizes them, fetches the
        /// structure and updates global elements.
        /// </summary>
        private readonly ISapBLFacade _facade;

        /// <summary>
        /// Element event handler.
        /// </summary>
        /// <exception cref="ArgumentNullException">Exception is thrown when parameter
        /// configStore or facade is null.</exception>
        public ElementEventHandler(IConfigStore configStore, ISapBLFacade facade)
        {
            _configStore = configStore ?? throw new ArgumentNullException(nameof(configStore));
            _facade = facade ?? throw new ArgumentNullException(nameof(facade));
        }

        /// <summary>
        /// Handles an element event.
        /// </summary>
        /// <returns>The operation result.</returns>
        public OperationResult HandleEvent(ElementEvent elementEvent, IDictionary<string, StringValues> headers)
        {

            // The result starts as Ok, so unknown event types and deletions of non-sub-process
            // elements return it unchanged.
            OperationResult operationResult = new OperationResult() { Type = OperationResult.OperationResultType.Ok };
            // Declared outside the try so the catch block can name the tenant, and it stays empty
            // if reading the event's SourceId throws.
            string tenantId = string.Empty;
            ExternalSystemDataSolMan systemData = new ExternalSystemDataSolMan();
            try
            {
                //get the tenant Id of current Symbio instance
                tenantId = Convert.ToString(elementEvent.SourceId);
                systemData.SymbioTenantId = tenantId;

                //get solution Id
                systemData.SolManSolutionId = _configStore.GetAsync($"solutionId_{tenantId}").Result;
                //get the branch Id
                systemData.SolManBranchId = _configStore.GetAsync($"branchId_{tenantId}").Result;
                //get the username
                systemData.SolManUsername = _configStore.GetAsync($"userName_{tenantId}").Result;
                //get the password and decrypt it
                string encryptedSolmanPassword = _configStore.GetAsync($"password_{tenantId}").Result;
                // Each GetAsync(...).Result above blocks this thread until the store answers, and
                // every key carries the tenant id as a suffix, e.g. tenant 42 reads 'password_42'.
                // Decrypt throws on a missing or malformed stored value, and the catch below turns
                // that into an Error result.
                systemData.SolManPassword = PasswordUtility.Decrypt(encryptedSolmanPassword);
                //get the Solman API URL
                systemData.SolManApiUrl = _configStore.GetAsync($"solmanUrl_{tenantId}").Result;
                //get the Symbio token
                systemData.SymbioToken = _configStore.GetAsync($"token_{tenantId}").Result;
                //get the http headers for solman
                systemData.SolManHttpHeaders = _configStore.GetAsync($"solmanHttpHeaders_{tenantId}").Result;

                // Source is stored as the SymbioApiUrl that the facade receives with the rest of
                // systemData.
                systemData.SymbioApiUrl = elementEvent.Source;

                // Event type strings are compared exactly and case-sensitively, and any other type
                // falls to default and returns Ok.
                switch (elementEvent.EventType)
                {
                    case "eventElementDeleted":
                        // Only the first element of the payload is inspected, and only the type
                        // 'subProcess' triggers removal. A null anywhere in the chain makes the
                        // comparison false, so the event is ignored with Ok.
                        if(elementEvent.Data?.Elements?.FirstOrDefault()?.Type == "subProcess")
                        {
                            // Removal runs synchronously so its boolean outcome can decide the
                            // result, and the whole event data is passed, not just the first
                            // element.
                            bool ok = _facade.RemoveElement(systemData, elementEvent.Data);
                            if (!ok)
                            {
                                operationResult.Type = OperationResult.OperationResultType.Error;
                                operationResult.Message = "Deletion failed.";
                                return operationResult;
                            }
                        }
                        break;
                    case "eventManual":
                        // Returns whatever HandleManualEvent builds; exceptions it throws
                        // synchronously are still caught below.
                        return HandleManualEvent(elementEvent, headers,systemData);
                    case "eventWorkflowStateChanged":
                        Symbio.Service.Core.Data.Element element = elementEvent.Data?.Elements?.FirstOrDefault();
                        // A null element yields false through the null-conditional chain and the
                        // ?? fallback.
                        bool customSyncElementValue = element?.GetAttributeValue<bool>("customSynctosolman") ?? false;
                        if (element != null)
                        {
                            if (customSyncElementValue)
                            {
                                // Started without awaiting, so the handler returns Ok before the
                                // sync finishes. Exceptions inside the task are not seen by the
                                // catch below.
                                Task.Run(()=> _facade.SynchronizeElementWithRootPathToSolMan(systemData, element));
                            }
                            else
                            {
                                // An element without the flag is reported as Skipped, not as an
                                // error.
                                operationResult.Type = OperationResult.OperationResultType.Skipped;
                                operationResult.Message = "Sync skipped because element is not marked for release.";
                                Log.Warning($"Sync {element.Id} skipped because element is not marked for release.");
                                return operationResult;
                            }
                                
                        }
                        else
                        {
                            // Reached when the payload has no first element, in which case the log
                            // line prints an empty id.
                            operationResult.Type = OperationResult.OperationResultType.Skipped;
                            operationResult.Message = "Sync skipped because element is not marked for release.";
                            Log.Warning($"Sync {element?.Id} skipped because element is not marked for release.");
                            return operationResult;
                        }
                        break;
                    default:
                        break;
                }

            }
            catch (Exception e)
            {
                // Failures in loading settings, in decrypting or in a synchronous facade call end
                // here and become Error with the tenant and exception message, e.g. "Error on
                // Linked-event for tenant '42': ...".
                string infoMessage = $"Error on Linked-event for tenant '{tenantId}'";
                operationResult.Type = OperationResult.OperationResultType.Error;
                operationResult.Message = $"{infoMessage}: {e.Message}";
                operationResult.Type = OperationResult.OperationResultType.Error;
            }
            return operationResult;
        }

        /// <summary>
        /// Reads the action from the SolManAction header, and a missing header or one with no
        /// values yields Error without a message. Only the first header value is used. Both
        /// recognised actions run in background tasks, so Ok means only that the work was started,
        /// and unknown actions also return Ok.
        /// </summary>
        private OperationResult HandleManualEvent(ElementEvent elementEvent, IDictionary<string, StringValues> headers, ExternalSystemDataSolMan systemData)
        {
            if (!headers.TryGetValue("SolManAction", out StringValues values) || values.Count == 0)
                return new OperationResult() { Type = OperationResult.OperationResultType.Error };

            switch (values.FirstOrDefault())
            {
                case "SymbioToSolManSync":
                    // Uses the same sub-process filter as deletion; other element types are
                    // ignored but still return Ok.
                    if(elementEvent.Data?.Elements?.FirstOrDefault()?.Type == "subProcess")
                        Task.Run(() => _facade.SynchronizeElementWithRootPathToSolMan(systemData, elementEvent?.Data?.Elements?.FirstOrDefault()));
                    break;
                case "SolManToSymbioGlobalElementsSync":
                    Task.Run(() =>
                    {
                        // The fetched structure is discarded, and so is UpdateGlobalElements's
                        // result, so failures here show only in the log.
                        SynchronizeSAPLibraryObjects(systemData, out var _);
                    });
                    break;
                default:
                    break;
            }

            return new OperationResult() { Type = OperationResult.OperationResultType.Ok, };
        }

        /// <summary>
        /// Fetches the whole structure with a null second argument and passes it straight to
        /// UpdateGlobalElements; the out parameter also hands the structure back to the caller.
        /// </summary>
        private void SynchronizeSAPLibraryObjects(ExternalSystemDataSolMan systemData, out SolManConnector.SapSolManService.Model.SymbioExportStructure.JsonStructure jsonStructure)
        {
            jsonStructure = _facade.GetWholeStructure(systemData, null);
            UpdateGlobalElements(systemData, jsonStructure);
        }

        /// <summary>
        /// Updates the global elements.
        /// </summary>
        /// <param name="systemData"> Data to access external system and store data for synchronization. </param>
        /// <param name="jsonStructure"> Contains all information about the structure. </param>
        /// <returns>Operation result status.</returns>
        private OperationResult UpdateGlobalElements(ExternalSystemDataSolMan systemData,
            SolManConnector.SapSolManService.Model.SymbioExportStructure.JsonStructure jsonStructure)
        {
            Serilog.Log.Verbose("UpdateGlobalElements: Update of the global elements started.");
            try
            {
                // Runs to completion before the global element update starts.
                _facade.InsertStereotypesToSymbio(systemData, null);
                // Wait() blocks until the async update completes, so its exceptions reach the
                // catch below wrapped in an AggregateException.
                _facade.UpdateGlobalElementsAsync(systemData, jsonStructure).Wait();
                Serilog.Log.Verbose("UpdateGlobalElements: Update of the global elements finished.");
                return new OperationResult() { Type = OperationResult.OperationResultType.Ok };
            }
            catch (Exception e)
            {
                Serilog.Log.Error("UpdateGlobalElements: Update of the global elements failed. Error message: " + e.Message + ".");
                return new OperationResult() { Type = OperationResult.OperationResultType.Error };
            }
        }
    }
}
