/*
 * Declares the steps for keeping an element's related elements in line between the JSON structure
 * and Symbio. It reads related elements from both sides, compares them into lists to create and
 * remove, applies those lists to the task element, and writes a custom attribute from the section
 * nodes.
 */
using Serilog;
using Symbio.Service.Core.Data;
using System.Collections.Generic;
using SolManConnector.SapSolManService.Constants;
using SolManConnector.SapSolManService.Model.SymbioExportStructure;

namespace SolManConnector.SapSolManBL.ConsolidationBL.RelatedElementConsolidationBL
{
#nullable enable
    public interface IRelatedElementConsolidation
    {
        void AddNewRelated(Element task, List<Element> relatedToAdd, string relatedType);

        (List<Element> relationsToCreate, List<Element> relationsToRemove, bool hasRelationChanged) CompareStructures(
            Dictionary<Element, SectionNode?> solmanRelated,
            List<Element> symbioRelated);

        Dictionary<Element, SectionNode> GetRelatedElementsFromJsonStructure(string processStepRefId, string solManGroupType, string symbioIdAttribute,
            string facetName, JsonStructure jsonStructure, ExternalSystemDataSolMan systemData);

        List<Element> GetRelatedElementsFromSymbio(Element task, string relatedType);

        void RemoveOldRelated(Element task, List<Element> relatedToRemove, string relatedType);

        void UpdateCustomAttribute(Element task, string customAttributeName, Dictionary<Element, SectionNode?> sectionNodes);
    }
}
