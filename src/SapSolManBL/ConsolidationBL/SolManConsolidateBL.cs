/*
 * Brings Symbio process data in line with a SolMan export. It fetches all process elements and
 * collects the tasks referenced by sub processes. It then reconciles guideline relations on sub
 * and main processes and posts those. Next it reconciles each task's guidelines, process step
 * originals and transactions in parallel, and posts the changed tasks as one batch. The relation
 * work is delegated to injected consolidation services, which are picked by their exact runtime
 * type. Any exception ends the run, is logged, and makes the method return false.
 */
using Serilog;
using SolManConnector.SapSolManBL.ConsolidationBL.RelatedElementConsolidationBL;
using SolManConnector.SapSolManService.HelperServices;
using SolManConnector.SapSolManService.Model.SymbioExportStructure;
using SolManConnector.SymbioServiceBL;
using Symbio.Service.Core.ConfigStore;
using Symbio.Service.Core.Data;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace SolManConnector.SapSolManBL.ConsolidationBL
{
    public class SolManConsolidateBL : ISolManConsolidateBL
    {
        private readonly IConfigStore _configStore;
        /// <summary>
        /// GetService searches this sequence; order matters only if two instances share a type.
        /// </summary>
        private readonly IEnumerable<IRelatedElementConsolidation> _relatedElementConsolidationServices;
        private readonly ISymbioRestBL _symbioService;

        public SolManConsolidateBL(ISymbioRestBL symbioService, IConfigStore configStore, IEnumerable<IRelatedElementConsolidation> relatedElementConsolidationServices)
        {
            _configStore = configStore;
            _symbioService = symbioService;
            _relatedElementConsolidationServices = relatedElementConsolidationServices;
        }


        /// <summary>
        /// Consolidates Process elements for sub processes and Task elements defining missing information
        /// by comparing SolMan exported structure with RbL data. Posts missing relations to RbL database.
        /// </summary>
        /// <param name="systemData">System information used for calling external system.</param>
        /// <param name="jsonStructure">Exported structure from SolMan system.</param>
        /// <returns>True if consolidation was successful, otherwise false.</returns>
        public bool ConsolidateProcessElements(ExternalSystemDataSolMan systemData, JsonStructure jsonStructure)
        {
            Log.Information("{methodName}: Started Consolidation.", nameof(ConsolidateProcessElements));

            try
            {
                // One fetch feeds both task discovery and structure consolidation.
                var processElements = _symbioService.GetElements(systemData.SymbioApiUrl, systemData.SymbioToken, "Processes", "Detail");
                // Must run before ConsolidateStructure, because that step clears each sub
                // process's Content, the list GetAllTasks reads task references from.
                var allTasks = GetAllTasks(systemData, processElements);

                ConsolidateStructure(processElements, systemData, jsonStructure);

                var taskColl = new ConcurrentBag<Element>();
                // Each iteration changes only its own task object; results are gathered in a
                // ConcurrentBag because iterations add concurrently.
                Parallel.ForEach(allTasks, task =>
               {
                   // Released tasks are left untouched and never posted.
                   if (task.State == "released") return;
                   var processStepRefId = task.GetAttributeValue<string>("customSolmanprocessreferencestepid");
                   // Without a SolMan process step reference there is nothing to compare against.
                   if (string.IsNullOrWhiteSpace(processStepRefId)) return;

                   //Guidlines -- Documents - Knowledge Facet
                   var consolidateDocuments = ConsolidateDocuments(processStepRefId, task, jsonStructure, systemData);
                   //Original Process
                   var consolidateProcessStepOriginals = ConsolidateProcessStepOriginals(processStepRefId, task, jsonStructure, systemData);
                   //TRANSACTIONS -- Executables - Executables Facet
                   var consolidateExecutables = ConsolidateExecutables(processStepRefId, task, jsonStructure, systemData);

                   // All three consolidations run before this test. A task is sent only if it
                   // still has at least one relation and at least one group changed, so a task
                   // whose relations were all removed is not sent.
                   if (task.Related.Count > 0 && (consolidateDocuments || consolidateProcessStepOriginals || consolidateExecutables))
                       taskColl.Add(task);
               });

                // Wait blocks until the batch post finishes, so a failure surfaces here and
                // reaches the catch below.
                this._symbioService.CreateOrUpdateElementAsync(new ElementCollection { Elements = taskColl.ToList() }, systemData.SymbioApiUrl, systemData.SymbioToken, "Processes", "Detail", systemData.MandatoryLanguages, nameof(ConsolidateProcessElements)).Wait();

                Log.Information("{methodName}: Finished Consolidation.", nameof(ConsolidateProcessElements));
                return true;
            }
            catch (System.Exception ex)
            {
                // The inner message is appended because failures from Wait arrive wrapped with the
                // real cause inside.
                Log.Error("{methodName}: Error in Consolidation. Error message: {err}.", nameof(ConsolidateProcessElements), ex.Message + ex.InnerException?.Message);
                return false;
            }
        }


        /// <summary>
        /// Merges SolMan's DOCUGRP and TESTGRP groups into one set and reconciles it with the
        /// element's guidelines relation. It also records the node ids and returns whether anything
        /// changed.
        /// </summary>
        private bool ConsolidateDocuments(string processStepRefId, Element element, JsonStructure jsonStructure, ExternalSystemDataSolMan systemData)
        {
            // Requests the base type by exact name, so a ProcessStepOriginalConsolidation instance
            // is never returned here.
            var consolidationService = GetService<RelatedElementConsolidation>();

            var knowledgeDocumentElements = consolidationService.GetRelatedElementsFromJsonStructure(processStepRefId, "DOCUGRP",
                                                               "customSolmandocumentid", "knowledge", jsonStructure, systemData);

            var additionalInformationDocumentElements = consolidationService.GetRelatedElementsFromJsonStructure(processStepRefId, "TESTGRP",
                                                                "customSolmandocumentid", "knowledge", jsonStructure, systemData);
            // Union drops pairs that are equal in both key and node; the same key paired with two
            // different nodes makes ToDictionary throw.
            knowledgeDocumentElements =
                knowledgeDocumentElements.Union(additionalInformationDocumentElements)
                                         .ToDictionary(x => x.Key, y => y.Value);

            var symbioRelated = consolidationService.GetRelatedElementsFromSymbio(element, "guidelines");
            var (addedElements, removedElements, needsUpdate) = consolidationService.CompareStructures(knowledgeDocumentElements, symbioRelated);

            // Adds and removals use the lists computed above; the attribute is written from the
            // SolMan side whether or not anything changed.
            consolidationService.AddNewRelated(element, addedElements, "guidelines");
            consolidationService.RemoveOldRelated(element, removedElements, "guidelines");
            consolidationService.UpdateCustomAttribute(element, "customSolmandocumentnodesids", knowledgeDocumentElements);

            return needsUpdate;
        }

        private bool ConsolidateExecutables(string processStepRefId, Element task, JsonStructure jsonStructure, ExternalSystemDataSolMan systemData)
        {
            var consolidationService = GetService<RelatedElementConsolidation>();

            var executables = consolidationService.GetRelatedElementsFromJsonStructure(processStepRefId, "EXECGRP",
                                                                       "id", "it", jsonStructure, systemData);
            var symbioRelated = consolidationService.GetRelatedElementsFromSymbio(task, "transactions");
            var (addedElements, removedElements, needsUpdate) = consolidationService.CompareStructures(executables, symbioRelated);

            consolidationService.AddNewRelated(task, addedElements, "transactions");
            // Only removed transactions that IsApplicationServiceFromSolman accepts are detached;
            // needsUpdate still counts every removed item.
            consolidationService.RemoveOldRelated(task, removedElements.Where(x=> CommonSymbioUtility.IsApplicationServiceFromSolman(x)).ToList(), "transactions");
            consolidationService.UpdateCustomAttribute(task, "customSolmanexecutablenodesids", executables);

            return needsUpdate;

        }

        /// <summary>
        /// Uses the subclass whose loader sets the tenant default ids that CompareStructures needs,
        /// and writes no custom attribute.
        /// </summary>
        private bool ConsolidateProcessStepOriginals(string processStepRefId, Element task, JsonStructure jsonStructure, ExternalSystemDataSolMan systemData)
        {
            var consolidationService = GetService<ProcessStepOriginalConsolidation>();
            var processStepOriginals = consolidationService
                                           .GetRelatedElementsFromJsonStructure(processStepRefId, "PROCSTEPGRP",
                                                                   "id", "bestPracticeTasks", jsonStructure, systemData);
            var symbioRelated = consolidationService.GetRelatedElementsFromSymbio(task, "nonLocalBestPracticeTasks");

            var (addedItems, removedItems, needsUpdate) = consolidationService.CompareStructures(processStepOriginals, symbioRelated);
            consolidationService.AddNewRelated(task, addedItems, "nonLocalBestPracticeTasks");
            consolidationService.RemoveOldRelated(task, removedItems, "nonLocalBestPracticeTasks");
            return needsUpdate;
        }

        private void ConsolidateStructure(ElementCollection processElements, ExternalSystemDataSolMan systemData, JsonStructure jsonStructure)
        {
            // Main processes are included here, unlike in GetAllTasks.
            var subProcesses = processElements.Elements.Where(x => x.Type.Equals("subProcess") || x.Type.Equals("mainProcess"));
            var elements = new ConcurrentBag<Element>();
            Parallel.ForEach(subProcesses, structureElement =>
            {
                if (structureElement.State == "released") return;
                var relatedSubProcessId = structureElement.GetAttributeValue<string>("customSolmanid");
                // Stripping and clearing happen before the id check, so even elements skipped next
                // are altered in memory, though not posted.
                CommonSymbioUtility.RemoveUnnecessaryAttributes(structureElement);
                structureElement.Content.Clear();
                if (string.IsNullOrWhiteSpace(relatedSubProcessId)) return;

                var needsUpdate = ConsolidateDocuments(relatedSubProcessId, structureElement, jsonStructure, systemData);
                // The non-short-circuit & evaluates both operands, but ConsolidateDocuments has
                // already run, so the outcome is the same as with &&.
                if (structureElement.Related.Count > 0 & needsUpdate)
                    elements.Add(structureElement);
            });

            // Posted and awaited before tasks are processed, under its own operation name.
            this._symbioService.CreateOrUpdateElementAsync(new ElementCollection { Elements = elements.ToList() }, systemData.SymbioApiUrl, systemData.SymbioToken, "Processes", "Detail",
                                                            systemData.MandatoryLanguages, "ConsolidateStructure").Wait();
        }


        /// <summary>
        /// Fetches each task referenced by a sub process one at a time and drops any the service
        /// returns as null. A task referenced by two sub processes is fetched and listed twice.
        /// </summary>
        private List<Element> GetAllTasks(ExternalSystemDataSolMan systemData, ElementCollection processElements)
        {
            var subProcesses = processElements.Elements.Where(x => x.Type.Equals("subProcess"));
            var allTasks = new List<Element>();
            foreach (var sp in subProcesses)
            {
                var taskReferences = sp.Content.Where(x => x.Type.Equals("task"));
                foreach (var item in taskReferences)
                {
                    var task = _symbioService.GetElement(item.Id.ToString(), "Processes", "Detail", systemData.SymbioApiUrl, systemData.SymbioToken);
                    if (task != null)
                        allTasks.Add(task);
                }
            }

            return allTasks;
        }

        /// <summary>
        /// Matches on the full type name rather than assignability, and returns null when no
        /// registered instance has exactly that type.
        /// </summary>
        private IRelatedElementConsolidation GetService<T>() where T : IRelatedElementConsolidation
        {
            var className = typeof(T).FullName;
            return this._relatedElementConsolidationServices.FirstOrDefault(x => x.GetType().FullName.Equals(className));
        }
    }
}
