/*
 * Reconciles a task's link to its process step original: it reads the link from the SolMan JSON
 * export, compares it with the relations held in Symbio, and stores the SolMan node id on the
 * task. GetRelatedElementsFromJsonStructure loads two per-tenant default ids into fields.
 * CompareStructures and UpdateCustomAttribute rely on those fields to recognise SolMan dummy
 * nodes, so the loader must run first for the current tenant.
 */
using Serilog;
using SolManConnector.SapSolManService.HelperServices;
using SolManConnector.SapSolManService.Model.SymbioExportStructure;
using SolManConnector.SymbioServiceBL;
using SolManConnector.Utility;
using Symbio.Service.Core.ConfigStore;
using Symbio.Service.Core.Data;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolManConnector.SapSolManBL.ConsolidationBL.RelatedElementConsolidationBL
{
    public class ProcessStepOriginalConsolidation : RelatedElementConsolidation
    {
        /// <summary>
        /// Overwritten from the tenant's config on each GetRelatedElementsFromJsonStructure call
        /// and read by IsSolManDummyId.
        /// </summary>
        private string _defaultSAPProcessStepOriginalId;
        private string _defaultNonSAPProcessStepOriginalId;
        public ProcessStepOriginalConsolidation(ISymbioRestBL symbioService, IConfigStore configStore)
                     :base(symbioService, configStore)
        {
        }

        /// <summary>
        /// Example: SolMan {A, B} and Symbio {B, C} give added {A}, removed {C} and changed true,
        /// with equality decided by ElementIdComparer.
        /// </summary>
        public override (List<Element> relationsToCreate, List<Element> relationsToRemove, bool hasRelationChanged) CompareStructures(Dictionary<Element, SectionNode> solmanRelated, List<Element> symbioRelated)
        {
            var addedItems = new List<Element>();
            var removedItems = new List<Element>();
            // No SolMan entry, or a first entry that is a dummy id, means every Symbio relation is
            // removed; the flag is true only if Symbio had any.
            if (solmanRelated == null || solmanRelated.Count == 0 || IsSolManDummyId(solmanRelated.First().Value.SectionNodeId))
                return (addedItems, symbioRelated, symbioRelated.Count != 0);

            var solmanElements = new List<Element>();
            foreach (var item in solmanRelated)
                solmanElements.Add(item.Key);

            // With nothing in Symbio yet, every SolMan element is to be created.
            if (symbioRelated == null || symbioRelated.Count == 0)
                return (solmanElements, removedItems, solmanElements.Count != 0);

            addedItems = solmanElements.Except(symbioRelated, new ElementIdComparer()).ToList();
            removedItems = symbioRelated.Except(solmanElements, new ElementIdComparer()).ToList();

            return (addedItems, removedItems, addedItems.Count > 0 || removedItems.Count > 0);
        }
        /// <summary>
        /// Returns at most one entry: the Symbio element found for the referenced node, paired with
        /// that node, or an empty dictionary.
        /// </summary>
        public override Dictionary<Element, SectionNode> GetRelatedElementsFromJsonStructure(string processStepRefId,
                                                         string solManGroupType, string symbioIdAttribute, string facetName,
                                                         JsonStructure jsonStructure,
                                                         ExternalSystemDataSolMan systemData)
        {
            var relatedElements = new Dictionary<Element, SectionNode>();
            var processStepReferenceNode = jsonStructure.SectionNodes.FirstOrDefault(x => x.SectionNodeId == processStepRefId);
            var processStepId = processStepReferenceNode?.SectionNodeReference;

            if (string.IsNullOrWhiteSpace(processStepId))
                return relatedElements;

            // Blocks on the asynchronous reads; the tenant id in the key gives each tenant its own
            // defaults.
            _defaultSAPProcessStepOriginalId = _configStore.GetAsync($"DEFAULT_PROCESS_STEP_ORIGINAL_{systemData.SymbioTenantId}").Result;
            _defaultNonSAPProcessStepOriginalId = _configStore.GetAsync($"DEFAULT_NON_SAP_PROCESS_STEP_ORIGINAL_{systemData.SymbioTenantId}").Result;

            // A dummy reference yields an empty result, so CompareStructures later schedules every
            // Symbio relation for removal.
            if (IsSolManDummyId(processStepId))
                return relatedElements;

            var relatedProcessStepOriginalSectionNode = jsonStructure.SectionNodes.FirstOrDefault(x => x.SectionNodeId == processStepReferenceNode?.SectionNodeReference);

            if (relatedProcessStepOriginalSectionNode != null &&
                TryGetSolManElementFromSymbio(processStepId, symbioIdAttribute, 
                                              facetName, out Element currentRelatedProcessStepOriginal, systemData))
            {
                relatedElements.Add(currentRelatedProcessStepOriginal, relatedProcessStepOriginalSectionNode);
            }

            return relatedElements;
        }

        /// <summary>
        /// Writes the first node's id, or an empty string when there are no nodes or the id is a
        /// dummy, which clears the attribute.
        /// </summary>
        public override void UpdateCustomAttribute(Element task, string customAttributeName, Dictionary<Element, SectionNode> sectionNodes)
        {
            var sectionNodesIds = string.Empty;
            if (sectionNodes.Count > 0)
            {
                var element = sectionNodes.First();
                if (!IsSolManDummyId(element.Value.SectionNodeId))
                    sectionNodesIds = element.Value.SectionNodeId;
            }
            task.SetAttributeValue<string>(customAttributeName, sectionNodesIds);
        }

        /// <summary>
        /// Both comparisons are false while the defaults are still null.
        /// </summary>
        private bool IsSolManDummyId(string solmanElementId)
        {
            return
                solmanElementId.Equals(_defaultSAPProcessStepOriginalId)
                                         ||
                solmanElementId.Equals(_defaultNonSAPProcessStepOriginalId);
        }
    }
}
