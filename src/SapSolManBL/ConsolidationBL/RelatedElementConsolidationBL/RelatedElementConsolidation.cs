/*
 * Keeps the related-element lists of a Symbio element in line with the related nodes found in a
 * SolMan JSON structure. GetRelatedElementsFromJsonStructure resolves child nodes of a given group
 * type to Symbio elements. CompareStructures diffs them against what GetRelatedElementsFromSymbio
 * reads from the element's Related map. AddNewRelated and RemoveOldRelated then change that map in
 * place. UpdateCustomAttribute writes the node mapping into one attribute string. Symbio lookups
 * go through the injected REST service, and their failures turn into "not found" results.
 */
using Serilog;
using SolManConnector.SapSolManService.HelperServices;
using SolManConnector.SapSolManService.Model;
using SolManConnector.SapSolManService.Model.SymbioExportStructure;
using SolManConnector.SymbioServiceBL;
using SolManConnector.Utility;
using Symbio.Service.Core.ConfigStore;
using Symbio.Service.Core.Data;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace SolManConnector.SapSolManBL.ConsolidationBL.RelatedElementConsolidationBL
{
    /// <summary>
    /// The members are virtual and the fields protected, so subclasses can replace single steps.
    /// </summary>
    public class RelatedElementConsolidation : IRelatedElementConsolidation
    {
        protected readonly IConfigStore _configStore;
        protected readonly ISymbioRestBL _symbioService;

        public RelatedElementConsolidation(ISymbioRestBL symbioService, IConfigStore configStore)
        {
            _symbioService = symbioService;
            _configStore = configStore;
        }

        /// <summary>
        /// Each added element is a new Element holding only Id, Type, VersionId and CreationId.
        /// Nothing checks for duplicates, so adding an element already in the list adds it again.
        /// </summary>
        public virtual void AddNewRelated(Element task, List<Element> relatedToAdd, string relatedType)
        {
            foreach (Element e in relatedToAdd)
            {
                Element relatedElement = PrepareElementForRelated(e);

                if (task.Related.TryGetValue(relatedType, out List<Element> existingRelated))
                {
                    existingRelated.Add(relatedElement);
                }
                else
                {
                    task.Related.Add(relatedType, new List<Element>() { relatedElement });
                }
            }
        }

        /// <summary>
        /// Sets are compared with ElementIdComparer. Example: SolMan {A, B} and Symbio {B, C} give
        /// toAdd [A], toRemove [C] and changed = true. If both lists match, the lists are empty and
        /// the flag is false.
        /// </summary>
        public virtual (List<Element> relationsToCreate, List<Element> relationsToRemove, bool hasRelationChanged) CompareStructures(Dictionary<Element, SectionNode> solmanRelated, List<Element> symbioRelated)
        {
            List<Element> toAdd = new List<Element>();
            List<Element> toRemove = new List<Element>();

            // With no SolMan nodes, every existing Symbio relation is returned for removal. The
            // flag is true only if there was at least one.
            if (solmanRelated == null || solmanRelated.Count == 0)
            {
                // if there are no children nodes no need to proceed.
                return (toAdd, symbioRelated, symbioRelated.Count != 0);
            }

            // Only the dictionary keys (the Symbio elements) take part in the comparison. The
            // section nodes are ignored here.
            List<Element> solmanRelatedElements = new List<Element>();
            foreach (var keyVal in solmanRelated)
            {
                solmanRelatedElements.Add(keyVal.Key);
            }

            // if symbio related is empty or null, just do as before.
            if (symbioRelated == null || symbioRelated.Count == 0)
            {
                return (solmanRelatedElements, toRemove, solmanRelatedElements.Count != 0);
            }

            toAdd = solmanRelatedElements.Except(symbioRelated, new ElementIdComparer()).ToList();
            toRemove = symbioRelated.Except(solmanRelatedElements, new ElementIdComparer()).ToList();
            return (toAdd, toRemove, toAdd.Count > 0 || toRemove.Count > 0);
        }

        public virtual Dictionary<Element, SectionNode> GetRelatedElementsFromJsonStructure(string processStepRefId, string solManGroupType, string symbioIdAttribute, string facetName, JsonStructure jsonStructure, ExternalSystemDataSolMan systemData)
        {
            Dictionary<Element, SectionNode> relatedElements = new Dictionary<Element, SectionNode>();

            // A missing key, a null set and an empty set all give an empty result without any
            // Symbio call.
            if (!jsonStructure.SectionStructures.TryGetValue(processStepRefId, out HashSet<string> sectionSubStructure) || sectionSubStructure == null || sectionSubStructure.Count == 0)
            {
                Log.Verbose("{methodName}: Child node list of SolMan element: {processStepRefId} is empty.", nameof(GetRelatedElementsFromJsonStructure), processStepRefId);
                return relatedElements;
            }

            HashSet<string> relatedIds = jsonStructure.GetRelatedGroupChildrenIds(sectionSubStructure, solManGroupType);
            foreach (string id in relatedIds)
            {
                // Linear search over all section nodes for each id, so the cost grows with ids
                // times nodes. An id with no node gives null and is skipped below.
                SectionNode sectionNode = jsonStructure.SectionNodes.FirstOrDefault(x => x.SectionNodeId == id);
                string solManId = sectionNode?.SectionNodeReference;

                // if the child node is one of the two types, the reference is the other one.
                if (solManGroupType == "DOCUGRP" || solManGroupType == "TESTGRP")
                {
                    solManId = sectionNode?.GetAttributeValue("KWOBJID");
                }

                // if the chlid node is bpdocu, the sub structure point to the bp structure, but not the element.
                if (solManGroupType == "DOCUGRP" && sectionNode?.SectionNodeObjectType == "BESTPRACTICEDOCU")
                {
                    solManId = sectionNode.SectionNodeId;
                }

                // Blank ids and elements not found in Symbio are skipped silently. Each match
                // makes one REST call.
                if (sectionNode != null && !string.IsNullOrWhiteSpace(solManId) && TryGetSolManElementFromSymbio(solManId, symbioIdAttribute, facetName, out Element element, systemData))
                {
                    relatedElements.Add(element, sectionNode);
                }
            }

            return relatedElements;
        }

        /// <summary>
        /// Returns a new list, so adding to or removing from the result does not change
        /// task.Related. A missing relatedType gives an empty list.
        /// </summary>
        public virtual List<Element> GetRelatedElementsFromSymbio(Element task, string relatedType)
        {
            List<Element> relatedElements = new List<Element>();

            task.Related.TryGetValue(relatedType, out List<Element> elements);
            if (elements != null || relatedElements.Count > 0)
            {
                foreach (Element e in elements)
                {
                    relatedElements.Add(e);
                }
            }

            return relatedElements;
        }

        /// <summary>
        /// Matches by Id, and for each element to remove only the first matching entry is removed.
        /// If relatedType has no list, nothing happens.
        /// </summary>
        public virtual void RemoveOldRelated(Element task, List<Element> relatedToRemove, string relatedType)
        {
            if (task.Related.TryGetValue(relatedType, out List<Element> existingRelated))
            {
                foreach (Element element in relatedToRemove)
                {
                    for (int i = 0;i < existingRelated.Count; i++)
                    {
                        if (element.Id == existingRelated[i].Id)
                        {
                            existingRelated.RemoveAt(i);
                            i--;

                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes one "key,nodeId,objectType;" entry per dictionary pair. An empty dictionary
        /// writes an empty string. The value is stored under the invariant culture's LCID.
        /// </summary>
        public virtual void UpdateCustomAttribute(Element task, string customAttributeName, Dictionary<Element, SectionNode> sectionNodes)
        {
            StringBuilder sb = new StringBuilder();
            foreach (var keyVal in sectionNodes)
            {
                // The key is the first 11 characters of the id built from the task's CreationId,
                // then "_", then the first 10 characters of the related element's Id. Substring
                // throws if either string is shorter than that.
                string key = IdentityManager.GetSolManIds(task.CreationId.ToString(), 
                    "ELEMENT", 
                    22).Substring(0, 11)
                    + "_" 
                    + keyVal.Key.Id.ToString().Substring(0, 10);
                sb.Append(key).Append(',').Append(keyVal.Value.SectionNodeId).Append(',').Append(keyVal.Value.SectionNodeObjectType).Append(';');
            }

            task.SetAttributeValue(customAttributeName, CultureInfo.InvariantCulture.LCID, sb.ToString()); 
        }

        /// <summary>
        /// With more than one element, the first one whose idAttribute equals id is returned. With
        /// exactly one, that element is returned without checking its id. An empty or null
        /// collection gives null.
        /// </summary>
        protected Element GetElementFromElementCollection(string idAttribute, string id, ElementCollection elementColl)
        {
            return elementColl?.Count > 1
                ? elementColl?.Elements?.FirstOrDefault(x => x.GetAttributeValue<string>(idAttribute, CultureInfo.InvariantCulture.LCID) == id)
                : elementColl?.Elements?.FirstOrDefault();
        }

        protected Element PrepareElementForRelated(Element relatedElement)
        {
            return new Element()
            {
                Id = relatedElement.Id,
                Type = relatedElement.Type,
                VersionId = relatedElement.VersionId,
                CreationId = relatedElement.CreationId
            };
        }

        /// <summary>
        /// Asks the "Detail" view of the facet for elements matching the filter "idAttribute -eq
        /// 'value'", then picks one with GetElementFromElementCollection.
        /// </summary>
        protected bool TryGetSolManElementFromSymbio(string sectionNodeId, string idAttribute, string facetName, out Element element, ExternalSystemDataSolMan systemData)
        {
            try
            {
                ElementCollection elemColl = _symbioService.GetElements(
                    systemData.SymbioApiUrl, 
                    systemData.SymbioToken, 
                    facetName, 
                    "Detail", 
                    null, 
                    idAttribute + " -eq '" + sectionNodeId + "'");
                element = GetElementFromElementCollection(idAttribute, sectionNodeId, elemColl);
                return element != null;
            }
            catch (System.Exception ex)
            {
                element = null;
                Log.Error("{methodName}: Error getting SolMan element from Symbio. SolManID={id} . Error message: {error}.", nameof(TryGetSolManElementFromSymbio), sectionNodeId, ex.Message + ex.InnerException?.Message);
                return false;
            }
        }
    }
}
