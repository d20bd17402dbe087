/*
 * Keeps a complex attribute on a base element that lists linked nodes as entries of the form
 * key,nodeId,type, each ended by a semicolon, and moves values into and out of it in both
 * directions. Each key joins the first 11 characters of IdentityManager.GetSolManIds for the base
 * element (CreationId for tasks, Id otherwise), an underscore, and the first 10 characters of the
 * related element's id. Inbound values come either from a section node or from a temporary
 * nodeId;type attribute parked on a related element, which SolManToSymbioHandleDiagramElement
 * moves into the list and then deletes. Outbound methods return the node id to use, or rebuild the
 * list and flag dropped entries for deletion.
 */
using Serilog;
using SolManConnector.SapSolManBL;
using SolManConnector.SapSolManService.HelperServices;
using SolManConnector.SapSolManService.Model.SymbioExportStructure;
using Symbio.Service.Core.Data;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace SolManConnector.Utility
{
    /// <summary>
    /// Holds no fields; every method works only on the elements and strings passed in.
    /// </summary>
    public class ComplexCustomAttributeService
    {
        /// <summary>
        /// Solman to Symbio direction. Get related elements (diagrams) and accumulate in the list. Value is handled in the related 
        /// elements attributes.
        /// </summary>
        /// <param name="symbioElement">Symbio element</param>
        /// <param name="relatedElement">Symbio related element</param>
        /// <returns>True if the dummy attribute value was handled.</returns>
        public bool SolManToSymbioHandleDiagramElement(Element symbioElement, Element relatedElement)
        {
            try
            {
                // The related element's type picks the pair: knowledgeStructureDocument gives
                // docNodeId and customSolmandocumentnodesids, applicationService gives execNodeId
                // and customSolmanexecutablenodesids, and any other type logs an error and yields
                // empty names.
                var (dummyAttributeType, complexAttributeType) = GetDummyAndComplexAttributeType(relatedElement.Type);

                // Key is the first 11 characters of the generated id, an underscore, then the
                // first 10 characters of the related element id, e.g. 11 + 1 + 10 = 22 characters.
                // Substring throws if either source is shorter. Tasks are keyed by CreationId,
                // other elements by Id, as in SolManToSymbioHandleLibraryElement.
                var solManIds = IdentityManager.GetSolManIds(Convert.ToString(symbioElement.Type == "task" ? symbioElement.CreationId : symbioElement.Id),
                    "ELEMENT", 22).Substring(0, 11) + "_" +
                    relatedElement.Id.ToString().Substring(0, 10);


                // A missing or blank temporary value means nothing was parked on the related
                // element, so false is returned and the related element is left unchanged.
                var dummyAttributeValue = relatedElement.GetAttributeValue<string>(dummyAttributeType, 127);
                if (string.IsNullOrWhiteSpace(dummyAttributeValue))
                    return false;
                // The value is expected as nodeId;type, so "N1;DOC" gives ["N1","DOC"]; with fewer
                // than two non-empty parts the indexing below throws, and the catch logs and
                // rethrows it.
                var splittedDummyAttribute = SplitDummyAttribute(dummyAttributeValue);


                var symbioElementComplexValue = symbioElement?.GetAttributeValue<string>(complexAttributeType, 127);
                // With no list yet, the new entry alone becomes the value, for example
                // "K,N1,DOC;".
                if (string.IsNullOrWhiteSpace(symbioElementComplexValue))
                {
                    AddNewValueToComplexAttribute(symbioElement, complexAttributeType, solManIds,
                        splittedDummyAttribute[0], splittedDummyAttribute[1], string.Empty);
                }
                else
                {
                    // Splitting on ';' drops empty pieces, such as the one after the trailing
                    // semicolon, and then splits each piece on ','. "K1,N1,T1;K2,N2,T2;" gives
                    // ["K1","N1","T1"] and ["K2","N2","T2"].
                    IEnumerable<string[]> elementAttributeValues = SplitComplexCustomAttribute(symbioElementComplexValue);

                    var dictionary = CreateDictionaryFromSplittedAttribute(elementAttributeValues,
                        Convert.ToString(symbioElement.Id));

                    if (solManIds == null)
                        return false;
                    // An entry already stored under this key is kept as it is and nothing is
                    // appended, yet the temporary attribute is still removed below and true is
                    // returned.
                    if (!dictionary.TryGetValue(solManIds, out _))
                    {
                        AddNewValueToComplexAttribute(symbioElement, complexAttributeType, solManIds,
                            splittedDummyAttribute[0], splittedDummyAttribute[1], symbioElementComplexValue);
                    }
                }

                // Removing the temporary attribute after the move means a repeated call finds no
                // value and returns false.
                relatedElement.Attributes.Remove(dummyAttributeType);
                return true;
            }
            catch (Exception e)
            {
                // The log joins the outer and inner messages, and the bare throw rethrows the
                // original exception with its stack trace.
                Log.Error("{methodName}: Error handling custom attribute for node " +
                          "IDs. Error message: {err}.", nameof(SolManToSymbioHandleDiagramElement),
                    e.Message + (e.InnerException?.Message ?? string.Empty));
                throw;
            }
        }


        /// <summary>
        /// Solman to Symbio direction. Get related template element (diagram) and attach it to according element in Symbio.
        /// </summary>
        /// <param name="symbioBaseElement">Symbio base element.</param>
        /// <param name="symbioCoronaElement">Symbio corona element.</param>
        /// <param name="solManSectionNodeToAttach">Node to attach.</param>
        public void SolManToSymbioHandleLibraryElement(Element symbioBaseElement, Element symbioCoronaElement,
            SectionNode solManSectionNodeToAttach)
        {
            try
            {
                var (dummyAttributeType, complexAttributeType) =
                    GetDummyAndComplexAttributeType(symbioCoronaElement.Type);

                var creationIdOrId = symbioBaseElement.Type == "task"
                    ? Convert.ToString(symbioBaseElement.CreationId)
                    : Convert.ToString(symbioBaseElement.Id);

                var solManIds = IdentityManager.GetSolManIds(creationIdOrId, "ELEMENT", 22)
                        .Substring(0, 11) + "_" + symbioCoronaElement.Id.ToString().Substring(0, 10);

                // For a task, nothing is written to the base element; the node is parked as
                // nodeId;type in the related element's temporary attribute, in the format
                // SolManToSymbioHandleDiagramElement splits and moves into the list.
                if (symbioBaseElement.Type == "task")
                {
                    symbioCoronaElement.SetAttributeValue(dummyAttributeType, 127,
                        solManSectionNodeToAttach.SectionNodeId + ";" + solManSectionNodeToAttach.SectionNodeObjectType);

                    return;
                }

                // For a non-task element, the entry goes straight into the base element's list and
                // is appended only when its key is not already present.
                var symbioElementComplexValue = symbioBaseElement?.GetAttributeValue<string>(complexAttributeType, 127);
                if (string.IsNullOrWhiteSpace(symbioElementComplexValue))
                {
                    AddNewValueToComplexAttribute(symbioBaseElement, complexAttributeType, solManIds,
                        solManSectionNodeToAttach.SectionNodeId,
                        solManSectionNodeToAttach.SectionNodeObjectType, string.Empty);
                }
                else
                {
                    IEnumerable<string[]> elementAttributeValues = SplitComplexCustomAttribute(symbioElementComplexValue);

                    var dictionary = CreateDictionaryFromSplittedAttribute(elementAttributeValues, creationIdOrId);

                    if (!dictionary.TryGetValue(solManIds, out _))
                    {
                        AddNewValueToComplexAttribute(symbioBaseElement, complexAttributeType, solManIds,
                            solManSectionNodeToAttach.SectionNodeId, solManSectionNodeToAttach.SectionNodeObjectType,
                            symbioElementComplexValue);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error("{methodName}: Error handling custom attribute " +
                          "for node IDs. Error message: {err}.", nameof(SolManToSymbioHandleLibraryElement),
                    e.Message + (e.InnerException?.Message ?? string.Empty));
                throw;
            }
        }

        /// <summary>
        /// Symbio to Solman direction. 
        /// </summary>
        /// <param name="attributeType">Type of the attribute which should be handled.</param>
        public string SymbioToSolManAttachNewValue(Element baseElement, Element coronaElement,
            string attributeType,
            string coronaSolManType)
        {
            try
            {
                // The key is built by the same rule as in the inbound methods, so an entry written
                // in one direction is found under the same key by the other.
                var creationIdOrId = baseElement.Type == "task"
                    ? baseElement.CreationId
                    : baseElement.Id;

                var solManIds = IdentityManager.GetSolManIds(Convert.ToString(creationIdOrId), "ELEMENT", 22);
                var solManId = solManIds.Substring(0, 11) + "_" + coronaElement.Id.ToString().Substring(0, 10);
                // mixedId keeps the generated key, while solManId may be replaced below and is the
                // value the method returns.
                var mixedId = solManId;
                var symbioElementComplexValue = baseElement?.GetAttributeValue<string>(attributeType, 127);
                var documentId = coronaElement.GetAttributeValue<string>("customSolmandocumentid");

                // For best-practice documents an existing SolMan document id replaces the
                // generated SolMan node id; the generated key stays the key of the entry.
                if (coronaSolManType == "BESTPRACTICEDOCU" && !string.IsNullOrWhiteSpace(documentId))
                    solManId = documentId;

                // With no list yet, a single entry mixedId,solManId,type is written and that
                // solManId is returned.
                if (string.IsNullOrWhiteSpace(symbioElementComplexValue))
                    AddNewValueToComplexAttribute(baseElement, attributeType, mixedId, solManId, coronaSolManType,
                        string.Empty);
                else
                {
                    IEnumerable<string[]> elementAttributeValues =
                        SplitComplexCustomAttribute(symbioElementComplexValue);

                    var dictionary = CreateDictionaryFromSplittedAttribute(elementAttributeValues,
                        Convert.ToString(baseElement.Id));

                    // An existing entry wins: its stored node id is returned in place of the
                    // generated or document id, and nothing is appended. If key K already maps to
                    // N7, N7 is returned.
                    if (dictionary.TryGetValue(mixedId, out var solManNodeInfo))
                    {
                        solManId = solManNodeInfo.SolmanNodeId;
                        // Clearing baseElement only changes the completion log below, whose
                        // null-conditionals then record no id or type.
                        baseElement = null;
                    }
                    else
                        AddNewValueToComplexAttribute(baseElement, attributeType, mixedId, solManId,
                            coronaSolManType, symbioElementComplexValue);
                }

                Log.Information("Adding new value to the complex attribute finished. Element: {elementId} " +
                                "{elementType}",
                    baseElement?.Id, baseElement?.Type);
                return solManId;
            }
            catch (Exception e)
            {
                Log.Error("{method} Error trying to add new value to the complex attribute." +
                          "{baseElementId} {baseElementTYpe}." +
                          "Error: {error}. Inner exception:{}",
                    nameof(SymbioToSolManAttachNewValue), baseElement.Id, baseElement.Type, e.Message,
                    e.InnerException?.Message);
                throw;
            }
        }

        /// <summary>
        /// Reconciles the stored list with the current related elements, returning the rebuilt list
        /// text and adding section nodes for entries that no longer match.
        /// </summary>
        public string SymbioToSolManUpdateElementAndMarkForDeletion(Element baseElement,
            JsonStructure jsonStructure,
            List<Element> relatedElements, string coronaNodesIdsListAttribute)
        {
            try
            {
                //Make a list of node ids, and object ids and compare with available.
                IEnumerable<string[]> elementAttributeValues = SplitComplexCustomAttribute(coronaNodesIdsListAttribute);
                // Entries matched by a related element are moved into this map from the parsed
                // map, so the parsed map keeps only the entries that are no longer related.
                var remainingElements = new Dictionary<string, SolManNodeInfo>();

                var dictionary = CreateDictionaryFromSplittedAttribute(elementAttributeValues,
                    Convert.ToString(baseElement.Id));

                // This has to run before the deletion step, because it removes matched keys from
                // the map that the deletion step walks.
                FillRemainingElements(baseElement, relatedElements, remainingElements, dictionary);

                //Delete elements within solman which are not in symbio anymore.
                //dictionary now contains only the values that were not updated in the call above.
                FillElementsForDeletion(jsonStructure, dictionary);

                var complexAttributeValue = new StringBuilder();

                foreach (var element in remainingElements)
                {
                    // Rebuilds the list in the same key,nodeId,type; format the parser reads, so
                    // two kept entries give "K1,N1,T1;K2,N2,T2;". With no matches the result is
                    // empty and every old entry is flagged.
                    complexAttributeValue.Append(element.Key).Append(',').Append(element.Value.SolmanNodeId).Append(',')
                        .Append(element.Value.SolmanNodeObjectType).Append(';');
                }

                return complexAttributeValue.ToString();
            }
            catch (Exception e)
            {
                Log.Error("{method}.Error trying to add remove elements from the complex attribute." +
                          "{baseElementId} {baseElementTYpe}." +
                          "Error: {error}. Inner exception:{}",
                    nameof(SymbioToSolManUpdateElementAndMarkForDeletion), baseElement.Id, baseElement.Type,
                    e.Message, e.InnerException?.Message);
                throw;
            }
        }

        /// <summary>
        /// Appends new value to the complex attribute.
        /// </summary>
        private void AddNewValueToComplexAttribute(Element baseElement, string attributeType,
            string mixedId, string solManId, string solManType, string nodesList)
        {
            // Appending to the existing text keeps earlier entries untouched; callers pass
            // string.Empty to start a new list.
            nodesList = nodesList + mixedId + "," + solManId + "," + solManType + ";";
            // A null base element turns this into a no-op through the null-conditional call.
            baseElement?.SetAttributeValue(attributeType, CultureInfo.InvariantCulture.LCID, nodesList);
        }


        private Dictionary<string, SolManNodeInfo> CreateDictionaryFromSplittedAttribute(
            IEnumerable<string[]> splittedAttribute, string elementId)
        {
            var coronaNodesDictionary = new Dictionary<string, SolManNodeInfo>();
            //Create a dictionary of the save ids.
            foreach (var item in splittedAttribute)
            {
                // Dictionary.Add throws ArgumentException on a repeated key, and an entry with
                // fewer than three comma parts throws IndexOutOfRangeException; any parts after
                // the third are ignored.
                coronaNodesDictionary.Add(item[0], new SolManNodeInfo(item[1], item[2]));
                Log.Verbose("{methodName}: Document node {item1} - {item2} in present in element :({elId} ).",
                    nameof(CreateDictionaryFromSplittedAttribute), item[0], item[1], elementId);
            }

            return coronaNodesDictionary;
        }

        /// <summary>
        /// Mark the dictionary values as save to delete in solman. 
        /// </summary>
        private void FillElementsForDeletion(JsonStructure jsonStructure,
            Dictionary<string, SolManNodeInfo> coronaNodesDictionary)
        {
            foreach (var solManNode in coronaNodesDictionary.Select(x => x.Value).ToList())
            {
                // Each leftover entry becomes one section node carrying its stored node id and
                // type, flagged "X" with an empty last argument.
                jsonStructure.SectionNodes.Add(new SectionNode(solManNode.SolmanNodeId, solManNode.SolmanNodeObjectType,
                    "X", ""));
            }
        }

        /// <summary>
        /// Fills the remaining elements in symbio.
        /// </summary>
        private void FillRemainingElements(Element baseElement, List<Element> relatedElements,
            Dictionary<string, SolManNodeInfo> remainingElements,
            Dictionary<string, SolManNodeInfo> coronaNodesDictionary)
        {
            foreach (var element in relatedElements)
            {
                // The key prefix depends only on the base element, yet it is recomputed for each
                // related element.
                var creationIdOrId = baseElement.Type == "task"
                    ? Convert.ToString(baseElement.CreationId)
                    : Convert.ToString(baseElement.Id);
                var solManNodeId = IdentityManager.GetSolManIds(
                        creationIdOrId,
                        "ELEMENT", 22).Substring(0, 11) + "_" +
                    element.Id.ToString().Substring(0, 10);

                // Related elements with no stored entry are skipped and add nothing to the rebuilt
                // list.
                if (!coronaNodesDictionary.TryGetValue(solManNodeId, out var nodeInfo)) continue;

                remainingElements.Add(solManNodeId, new SolManNodeInfo(nodeInfo.SolmanNodeId, nodeInfo.SolmanNodeObjectType));
                // Removing the matched key hides it from the deletion step. A second related
                // element whose id has the same first 10 characters then finds nothing and is
                // skipped, so the Add above never meets a duplicate.
                coronaNodesDictionary.Remove(solManNodeId);
            }
        }

        /// <summary>
        /// Choose based on the Symbio element type appropriate complex and dummy solman attribute type.
        /// </summary>
        private (string DummyAttributeType, string ComplexAttributeType) GetDummyAndComplexAttributeType(
            string elementType)
        {
            switch (elementType)
            {
                case "knowledgeStructureDocument":
                    return ("docNodeId",
                        "customSolmandocumentnodesids");
                case "applicationService":
                    return ("execNodeId",
                        "customSolmanexecutablenodesids");
                default:
                    Log.Error("Unsupported element type wanted to connect to the task! Type: {type}", elementType);
                    // Empty names are returned to the caller, which carries on with them.
                    return (string.Empty, string.Empty);
            }
        }

        /// <summary>
        /// Split complex custom attribute into parts.  
        /// </summary>
        /// <param name="attribute">Complex custom attribute</param>
        /// <returns>Enumerable of the string arrays after the split. E.g. ["id,nodeId,type", "id,nodeId,type"]</returns>
        private IEnumerable<string[]> SplitComplexCustomAttribute(string attribute) =>
            attribute.Split(new[] {';'}, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Split(new[] {','}));


        /// <summary>
        /// Split complex value of attribute.
        /// </summary>
        /// <param name="dummyAttribute">Complex custom attribute value</param>
        /// <returns>Splitted value in string array. E.g. id;value.</returns>
        private string[] SplitDummyAttribute(string dummyAttribute) =>
            dummyAttribute.Split(new[] {';'}, StringSplitOptions.RemoveEmptyEntries);
    }
}
