/*
 * Turns one SolMan process diagram, read from the parsed JSON export, into Symbio process content
 * and writes it through the Symbio REST service. SynchronizeDiagram finds the entities with no
 * incoming link and walks their outgoing links depth first. The walk builds content models whose
 * indexes and predecessor lists encode the flow, and it queues, per shape index, the roles, best
 * practice tasks, guidelines and transactions to attach. After the content is saved, the returned
 * index and id pairs are used to write each element's id back and then to add the queued relations
 * to the saved elements. The dictionaries and the ref index counter are created per call and
 * threaded through the recursion, so the class itself holds only its injected services.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Microsoft.AspNetCore.Hosting;
using Serilog;
using SolManConnector.SapSolManBL.ExportBL.LibraryExportBL;
using SolManConnector.SapSolManService.Constants;
using SolManConnector.SapSolManService.HelperServices;
using SolManConnector.SapSolManService.Model.SymbioExportStructure;
using SolManConnector.SapSolManService.Model.SymbioExportStructure.Graphic;
using SolManConnector.SymbioServiceBL;
using SolManConnector.Utility;
using Symbio.Service.Core.ConfigStore;
using Symbio.Service.Core.Data;

namespace SolManConnector.SapSolManBL.ExportBL
{
    /// <summary>
    /// Keeps no per-diagram state in fields. Every collection used during one synchronization is
    /// created in SynchronizeDiagram and passed down as arguments, so separate calls do not share
    /// shapes or indexes.
    /// </summary>
    public class SolManDiagramExportBL : ISolManDiagramExportBL
    {
        protected readonly IConfigStore _configStore;
        /// <summary>
        /// Facade used when a Symbio search finds nothing, to get or create process step originals
        /// and roles, and to resolve the guideline and transaction elements of an activity.
        /// </summary>
        protected readonly ISolManExportFacade _solManExportFacade;
        /// <summary>
        /// Returns a flag for guideline and transaction relations; AddRelatedForContentElement
        /// skips the relation when the flag is false.
        /// </summary>
        private readonly ComplexCustomAttributeService _complexCustomAttributeService;
        /// <summary>
        /// Symbio REST client. Content creation, filtered element search, single element fetch and
        /// batch element update all go through it, each call given the API URL and token from the
        /// system data.
        /// </summary>
        private readonly ISymbioRestBL _symbioService;

        public SolManDiagramExportBL(ISymbioRestBL symbioService
                                    ,ISolManExportFacade solManExportFacade
                                    ,ComplexCustomAttributeService complexCustomAttributeService
                                    ,IConfigStore configStore
            )
        {
            _symbioService = symbioService;
            _solManExportFacade = solManExportFacade;
            _complexCustomAttributeService = complexCustomAttributeService;
            _configStore = configStore;
        }

        /// <summary>
        /// Used when a SolMan entity already has a shape. Instead of creating a second shape, it
        /// adds the current parent as one more predecessor of the existing shape, found by its
        /// index. A missing index is ignored. Example: A and B both link to C, and C is built
        /// during A's walk, so C starts with [index of A]; when B's walk reaches C it ends with
        /// [index of A, index of B].
        /// </summary>
        private static void ConnectShapeWithPredecessor(List<ContentModel> contentModelsList
                                                        , Dictionary<string, int> solManSymbioRelationDictionary
                                                        , string solManParentId
                                                        , int insertedIndex)
        {
            var successorShapeInfo = contentModelsList.Find(x => x.ContentShapeInfo.Index.Equals(insertedIndex))?.ContentShapeInfo;
            if (successorShapeInfo != null)
            {
                SetPredecessor(solManSymbioRelationDictionary, solManParentId, successorShapeInfo);
            }
        }

        /// <summary>
        /// Resolves the SolMan parent GId to the index of the parent's shape and appends that index
        /// to the shape's predecessor list, creating the list on first use. A null parent, as for
        /// start shapes, or a parent that is not in the dictionary leaves the list as it is. An
        /// index that is already present is not added a second time.
        /// </summary>
        private static void SetPredecessor(Dictionary<string, int> solManSymbioRelationDictionary, string solManParentId, ContentShapeInfo shapeInfo)
        {
            Log.Information(
                            $"{nameof(SetPredecessor)}: Setting predecessor started. Predecessor id {solManParentId}. Successor shapeInfo {shapeInfo.Index}");

            try
            {
                if (solManParentId != null &&
                                    solManSymbioRelationDictionary.TryGetValue(solManParentId, out var predecessor))
                {
                    // The predecessor list starts out null on new shapes, so it is only created
                    // when a real predecessor exists.
                    shapeInfo.Predecessors ??= new List<int>();

                    if (!shapeInfo.Predecessors.Contains(predecessor))
                    {
                        shapeInfo.Predecessors.Add(predecessor);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error(
                                $"{nameof(SetPredecessor)}: Error:  Setting predecessor failed. Predecessor id {solManParentId}. Successor shapeInfo {shapeInfo.Index}. Error message {e.Message}");
                throw;
            }
        }

        /// <summary>
        /// createdDiagrams maps SolMan diagram ids to the Symbio ids of diagrams already
        /// synchronized; a sub-process shape can only be linked to a diagram found in it. The order
        /// of steps matters. The content must be saved first, because element ids exist only in its
        /// response. The related references are added last, to elements that by then carry those
        /// ids.
        /// </summary>
        public void SynchronizeDiagram(ExternalSystemDataSolMan systemData,
                                       string symbioDiagramElementVersionId,
                                       string solManDiagramElementId,
                                       JsonStructure jsonStructure,
                                       Dictionary<string, string> createdDiagrams)
        {
            Log.Information("{method}: Synchronizing diagram started. Diagram ID: {dgmId}", nameof(SynchronizeDiagram), solManDiagramElementId);

            try
            {
                // A diagram id that is missing from the graphic section ends the call without any
                // change to the Symbio content.
                jsonStructure.Graphic.GraphicNode.DiagramsDictionary.TryGetValue(solManDiagramElementId, out var graphicDiagram);
                if (graphicDiagram == null)
                    return;

                // Find all start elements in diagram. There should be only one, but there could be more if model is not correct.
                List<Entity> startEntities = FindStartElements(graphicDiagram);

                // Maps each SolMan entity GId to the index of the shape built for it. It is used
                // to find predecessors and to detect an entity that the walk reaches a second
                // time.
                var solManSymbioRelationDictionary = new Dictionary<string, int>();
                var contentModelsList = new List<ContentModel>();
                // Related Symbio elements found during the walk, keyed by the same shape index
                // that the content response returns, so each list can be matched to its saved
                // shape later.
                var symbioIndexToRelatedDictionary = new Dictionary<int, List<Element>>();
                var contentModelCollection = new ContentModelCollection();

                // Fills contentModelsList and both dictionaries in one depth-first walk. Entities
                // that no start element can reach, and entities whose shape type is unsupported,
                // produce no shape.
                CreateDiagramElements(graphicDiagram, startEntities, contentModelsList, solManSymbioRelationDictionary, symbioIndexToRelatedDictionary, createdDiagrams, systemData, jsonStructure);

                contentModelCollection.ContentModels = contentModelsList;

                // Blocks on the async call with .Result. An exception from the call arrives
                // wrapped in an AggregateException, which the catch below logs and rethrows.
                var contentResponse = _symbioService.CreateOrUpdateContentAsync("Processes", symbioDiagramElementVersionId, contentModelCollection, systemData.SymbioApiUrl,
                                                                                systemData.SymbioToken).Result;
                // Has to run after the content call, because the index and id pairs in the
                // response are what give each new element its Symbio id before the element update.
                AddCustomSolmanIDsForDiagramElements(contentModelCollection, contentResponse, systemData);
                // Uses the same response, so each queued related list is attached to the saved
                // shape whose index it was recorded under.
                AddRelatedElements(symbioIndexToRelatedDictionary, contentResponse, symbioDiagramElementVersionId, systemData);
                Log.Verbose("{method}: Synchronizing diagram completed. Diagram ID: {dgmId}", nameof(SynchronizeDiagram), solManDiagramElementId);
            }
            catch (Exception e)
            {
                Log.Error("{method}: Error: Synchronizing diagram failed. Diagram ID: {dgmId}. Message: {msg}", nameof(SynchronizeDiagram), solManDiagramElementId, e.Message);
                throw;
            }
        }

        /// <summary>
        /// Returns the inner text of the first XML element with the given tag name in a SolMan
        /// layout or data string. Null or empty input returns null. LoadXml throws on malformed
        /// text, and the exception propagates to the caller.
        /// </summary>
        protected string GetXMLNodeValueFromSolMan(string decorator, string nodeForValue)
        {
            if (string.IsNullOrEmpty(decorator))
            {
                return null;
            }

            var xmlDocument = new XmlDocument();

            // Any text before the first '<' is dropped. Example: "abc<x/>" has '<' at position 3,
            // so its first three characters are removed. With '<' at position 0, or absent (-1),
            // the string stays as it is.
            var index = decorator.IndexOf('<');
            if (index > 0)
            {
                decorator = decorator.Remove(0, index);
            }

            var xmlNameSpace = new XmlNamespaceManager(xmlDocument.NameTable);
            xmlNameSpace.AddNamespace("asx", "http://www.sap.com/abapxml");

            decorator = decorator.Insert(19, " ");
            xmlDocument.LoadXml(decorator);

            // Matches by qualified tag name anywhere in the document, so the value comes from the
            // first match in document order.
            var nodes = xmlDocument.GetElementsByTagName(nodeForValue);

            return nodes[0].InnerText;
        }

        /// <summary>
        /// Gives each content element the id that Symbio assigned to its shape. It then sends all
        /// of these elements, with the attributes set during the walk, in one batch update to the
        /// Processes facet. It returns early when either the content list or the response is null
        /// or empty.
        /// </summary>
        private void AddCustomSolmanIDsForDiagramElements(
                                                    ContentModelCollection contentModelCollection,
                                                    ResponseContentShapeInfoCollection responseShapeInfoElements,
                                                    ExternalSystemDataSolMan systemData)
        {
            if (contentModelCollection?.ContentModels == null || contentModelCollection.ContentModels.Count == 0)
                return;
            if (responseShapeInfoElements?.ResponseContentShapeInfoElements == null || responseShapeInfoElements.ResponseContentShapeInfoElements.Count == 0)
                return;

            var symbioElementCollection = new ElementCollection(new List<Element>());

            //foreach contentModel, find the same Response Shape Info and conenct the solman id from contentModel with symbio id from the shape
            foreach (ResponseContentShapeInfo responseShape in responseShapeInfoElements.ResponseContentShapeInfoElements)
            {
                var responseIndex = responseShape.Index;
                var id = responseShape.Id;

                // Matching is done by shape index. A response entry with no content model of the
                // same index is skipped. Guid.Parse throws if the returned id is not a GUID
                // string.
                var element = contentModelCollection.ContentModels
                                                    .Find(x => x.ContentShapeInfo.Index == responseIndex)
                                                    ?.Element;
                if (element != null)
                {
                    element.Id = Guid.Parse(id);
                    symbioElementCollection.Elements.Add(element);
                }
            }

            // The .Wait() blocks until the batch update finishes, so the relation step in
            // SynchronizeDiagram starts only after the elements are stored.
            _symbioService.CreateOrUpdateElementAsync(symbioElementCollection, systemData.SymbioApiUrl, systemData.SymbioToken,
                                                         facet: "Processes",
                                                         view: "Detail",
                                                         systemData.MandatoryLanguages,
                                                         callerName: nameof(AddCustomSolmanIDsForDiagramElements)).Wait();
        }

        /// <summary>
        /// Applies only to entities whose layout concept is exactly "Task", so FreeTask is
        /// excluded, and that carry a RefId. The RefId is searched in the bestPracticeTasks facet
        /// by its id attribute. With no hit, the facade gets or creates the process step original.
        /// With one hit, that element is used. With several, the first one whose id attribute
        /// equals the RefId is used. The result is queued under the shape's index.
        /// </summary>
        private void AddRelatedBestPracticeTask(
                                                int indexCounter,
                                                Entity solManEntity,
                                                Dictionary<int, List<Element>> symbioIndexToRelatedDictionary,
                                                string solManEntityType,
                                                ExternalSystemDataSolMan systemData,
                                                JsonStructure jsonStructure)
        {
            string solManEntityRefId = solManEntity.RefId;
            // there is am error: Task with no LinkRefId, so that there is no BestPractice Task
            if (solManEntityType.Equals("Task") && !string.IsNullOrWhiteSpace(solManEntityRefId))
            {
                var foundSymbioElements = _symbioService.GetElements(
                                                                systemData.SymbioApiUrl,
                                                                systemData.SymbioToken,
                                                                facet: "bestPracticeTasks",
                                                                facetView: "Detail",
                                                                select: null,
                                                                filter: $"id -eq '{solManEntityRefId}'");
                // A null search result skips this relation instead of falling back to
                // get-or-create.
                if (foundSymbioElements == null)
                    return;

                // There could be more than one result if BestPractice Task synchronization has failed
                Element symbioElement;
                if (foundSymbioElements.Elements.Count == 0)
                {
                    symbioElement = _solManExportFacade.GetOrCreateProcessStepOriginal(solManEntityRefId, systemData, jsonStructure);
                }
                else if (foundSymbioElements.Elements.Count > 1)
                {
                    Log.Warning("{method}: there was more best practice tasks with the same SolMan id in Symbio. Id: {solManParentId}. The first one will be taken.", nameof(AddRelatedBestPracticeTask), solManEntityRefId);

                    // If none of the several results has a matching id attribute, this yields null
                    // and the method returns without a relation.
                    symbioElement = foundSymbioElements?.Elements?.FirstOrDefault(x => x.GetAttributeValue<string>("id") == solManEntityRefId);
                }
                else
                {
                    symbioElement = foundSymbioElements?.Elements?.FirstOrDefault();
                }

                if (symbioElement == null) return;

                // Appends to the list for this index or starts it. The role, guideline and
                // transaction steps that run afterwards append to the same list.
                if (symbioIndexToRelatedDictionary.TryGetValue(indexCounter, out var relatedRefList))
                {
                    relatedRefList.Add(symbioElement);
                }
                else
                {
                    symbioIndexToRelatedDictionary.Add(indexCounter, new List<Element> { symbioElement });
                }
            }
        }

        /// <summary>
        /// Acts only on entities of Type "ACTIVITY" with a non-blank Id, and only if a section node
        /// with that Id exists. The entity's Id, not its RefId, is the key here. The facade returns
        /// the guideline documents for that process step, and each non-null one is queued under the
        /// shape's index.
        /// </summary>
        private void AddRelatedDocumentsToContent(int indexCounter, Entity solManEntity,
                                                  Dictionary<int, List<Element>> symbioIndexToRelatedDictionary,
                                                  ExternalSystemDataSolMan systemData, JsonStructure jsonStructure, Element symbioElement)
        {
            string solManEntityRefId = solManEntity.Id;
            if (solManEntity.Type.Equals("ACTIVITY") && !string.IsNullOrWhiteSpace(solManEntityRefId))
            {
                var refProcessStepNode = jsonStructure.SectionNodes.FirstOrDefault(x => x.SectionNodeId == solManEntityRefId);
                if (refProcessStepNode == null)
                    return;

                var symbioElements = _solManExportFacade.ManageRelatedDocuments<ProcessStepOriginalExport>(solManEntityRefId,
                                                                                                            symbioElement,
                                                                                                            "guidelines",
                                                                                                            jsonStructure,
                                                                                                            systemData);
                if (symbioElements == null)
                    return;

                foreach (var element in symbioElements)
                {
                    if (element == null)
                        continue;

                    if (symbioIndexToRelatedDictionary.TryGetValue(indexCounter, out var relatedRefList))
                    {
                        relatedRefList.Add(element);
                    }
                    else
                    {
                        symbioIndexToRelatedDictionary.Add(indexCounter, new List<Element> { element });
                    }
                }
            }
        }

        /// <summary>
        /// Walks every saved shape in the content response. A shape whose index has no queued
        /// relations is passed over inside AddRelatedForContentElement, so only shapes with
        /// relations cost an extra fetch and update. An exception on one shape stops the remaining
        /// shapes, because it is rethrown.
        /// </summary>
        private void AddRelatedElements(Dictionary<int, List<Element>> symbioIndexToRelatedDictionary, ResponseContentShapeInfoCollection responseShapeInfoElements, string symbioDiagramId, ExternalSystemDataSolMan systemData)
        {
            Log.Information($"{nameof(AddRelatedElements)}: Connecting related elements with diagram shapes started");

            try
            {
                foreach (ResponseContentShapeInfo responseShape in responseShapeInfoElements.ResponseContentShapeInfoElements)
                {
                    AddRelatedForContentElement(symbioIndexToRelatedDictionary, systemData, responseShape, symbioDiagramId);
                }
            }
            catch (Exception e)
            {

                Log.Error($"{nameof(AddRelatedElements)}: Error: Connecting related elements with diagram shapes failed. " + e.Message);
                throw;
            }
        }
        /// <summary>
        /// Mirrors AddRelatedDocumentsToContent, but uses the facade's executables lookup with the
        /// "transactions" key, so transactions end up in the same queued list as the other
        /// relations for this shape.
        /// </summary>
        private void AddRelatedExecutablesToContent(int indexCounter, Entity solManEntity,
                                  Dictionary<int, List<Element>> symbioIndexToRelatedDictionary,
                                  ExternalSystemDataSolMan systemData, JsonStructure jsonStructure, Element symbioElement)
        {
            string solManEntityRefId = solManEntity.Id;
            if (solManEntity.Type.Equals("ACTIVITY") && !string.IsNullOrWhiteSpace(solManEntityRefId))
            {
                var refProcessStepNode = jsonStructure.SectionNodes.FirstOrDefault(x => x.SectionNodeId == solManEntityRefId);
                if (refProcessStepNode == null)
                    return;

                var symbioElements = _solManExportFacade.ManageRelatedExecutables<ProcessStepOriginalExport>(solManEntityRefId,
                                                                                                            symbioElement,
                                                                                                            "transactions",
                                                                                                            jsonStructure,
                                                                                                            systemData);
                if (symbioElements == null)
                    return;

                foreach (var element in symbioElements)
                {
                    if (element == null)
                        continue;

                    if (symbioIndexToRelatedDictionary.TryGetValue(indexCounter, out var relatedRefList))
                    {
                        relatedRefList.Add(element);
                    }
                    else
                    {
                        symbioIndexToRelatedDictionary.Add(indexCounter, new List<Element> { element });
                    }
                }
            }
        }


        /// <summary>
        /// For one saved shape, fetches its element, adds each queued related element under the
        /// relation key for its type, and saves the element once with all of them.
        /// </summary>
        private void AddRelatedForContentElement(Dictionary<int, List<Element>> symbioIndexToRelatedDictionary, ExternalSystemDataSolMan systemData,
                                                 ResponseContentShapeInfo responseShape, string symbioDiagramId)
        {
            Log.Information("{method}: Connecting related elements to content element with id{shapeid} and index {shapeIndex} started.",
                                                    nameof(AddRelatedForContentElement), responseShape.Id, responseShape.Index);
            try
            {
                if (symbioIndexToRelatedDictionary.TryGetValue(responseShape.Index, out var contentRelatedList))
                {
                    // Fetched from the Processes facet in the Detail view. New relations are
                    // appended to the Related lists the element arrives with.
                    Element element = _symbioService.GetElement(responseShape.Id, "Processes", "Detail", systemData.SymbioApiUrl, systemData.SymbioToken);

                    var relatedCollection = new ElementCollection();
                    foreach (Element relatedElement in contentRelatedList)
                    {
                        // A sub-process shape is replaced by a bare element carrying only its
                        // shape id and type. The relation is then stored on the shape rather than
                        // on the referenced process. The bare element has no VersionId, so it is
                        // made once and keeps the relations of every iteration.
                        if (element.Type.Equals("subProcess") && element.VersionId.HasValue)
                        {
                            string shapeId = GetSymbioShapeId(symbioDiagramId, responseShape.Id, systemData);
                            element = new Element
                            {
                                Id = Guid.Parse(shapeId),
                                Type = "subProcess",
                            };
                        }

                        // Guidelines and transactions go through the complex attribute service
                        // first. When it returns false, the relation is not added to this element.
                        if ((relatedElement.Type == "knowledgeStructureDocument") ||
                            (relatedElement.Type == "applicationService"))
                        {
                            var isChangeOfGuidelineAndTransaction = _complexCustomAttributeService.SolManToSymbioHandleDiagramElement(element, relatedElement);
                            if (!isChangeOfGuidelineAndTransaction)
                                continue;
                        }
                        // The clearing comes after the service call, so the service still sees the
                        // related element's attributes. The update then sends the related element
                        // without its own relations and attributes.
                        relatedElement.Related.Clear();
                        relatedElement.Attributes.Clear();
                        // The key depends on the related type and, for roles, on the target. A
                        // role on a task becomes responsibleRole, and a role on any other element
                        // becomes executiveRole. Unknown types give null and are dropped.
                        var key = GetRelatedKey(relatedElement.Type, element);
                        if (key == null)
                        {
                            continue;
                        }

                        if (element.Related.TryGetValue(key, out var relatedRefList))
                        {

                            relatedRefList.Add(relatedElement);
                        }
                        else
                        {
                            element.Related.Add(key, new List<Element> { relatedElement });
                        }
                    }

                    // One update is sent per shape, even when every queued element was skipped.
                    relatedCollection.Elements = new List<Element> { element };

                    _symbioService.CreateOrUpdateElementAsync(relatedCollection, systemData.SymbioApiUrl, systemData.SymbioToken,
                                                              facet: "Processes",
                                                              view: "Detail",
                                                              systemData.MandatoryLanguages,
                                                              callerName: nameof(AddRelatedForContentElement)).Wait();
                }
            }
            catch (Exception e)
            {
                Log.Error("{method}: Error:  Connecting related elements with to a content element with id{shapeId} and index {shapeIndex} failed. {msg}",
                           nameof(AddRelatedForContentElement), responseShape.Id, responseShape.Index, e.Message);
                throw;
            }
        }

        /// <summary>
        /// The entity's ParentId names its lane, and the lane's RefId is the role id searched in
        /// the Roles facet. With no result, the facade gets or creates the role. With several, the
        /// one whose id attribute matches is used, and if none matches, no role is added. An entity
        /// without a ParentId only produces a warning.
        /// </summary>
        private void AddRoles(int indexCounter, Entity solManEntity,
                                                  Dictionary<int, List<Element>> symbioIndexToRelatedDictionary,
                                                  ExternalSystemDataSolMan systemData, JsonStructure jsonStructure, Diagram diagram)
        {
            try
            {
                string solManParentId = solManEntity.ParentId;
                if (!string.IsNullOrWhiteSpace(solManParentId))
                {
                    Log.Information("{method}: Creating or connecting role started. SolMan entity id: {Id}, name: {Name}", nameof(AddRoles), solManEntity.Id, solManEntity.Name);

                    var roleID = GetRefIDFromGUID(solManParentId, diagram);

                    Element symbioRoleElement;
                    var symbioRoleElementCollection = _symbioService.GetElements(systemData.SymbioApiUrl, systemData.SymbioToken, facet: "Roles", facetView: "Detail", select: null, filter: $"id -eq '{roleID}'");

                    if (symbioRoleElementCollection?.Elements == null || symbioRoleElementCollection.Elements.Count == 0)
                    {
                        symbioRoleElement = _solManExportFacade.GetOrCreateRole(roleID, systemData, jsonStructure);
                    }
                    else if (symbioRoleElementCollection.Elements.Count > 1)
                    {
                        Log.Warning("{method}: There were more roles with the same SolMan ID in Symbio. Id: {roleID}. The first one will be taken to relate with the element.", nameof(AddRoles), roleID);

                        // Find returns null when no result has a matching id attribute, which
                        // leads to the early return below.
                        symbioRoleElement = symbioRoleElementCollection.Elements.Find(x => x.GetAttributeValue<string>("id") == roleID);
                    }
                    else
                        symbioRoleElement = symbioRoleElementCollection.Elements.FirstOrDefault();

                    if (symbioRoleElement == null)
                        return;

                    if (symbioIndexToRelatedDictionary.TryGetValue(indexCounter, out var contentRelatedListRole))
                    {
                        contentRelatedListRole.Add(symbioRoleElement);
                    }
                    else
                    {
                        symbioIndexToRelatedDictionary.Add(indexCounter, new List<Element> { symbioRoleElement });
                    }

                    Log.Information("{method}: Creating or connecting role finished. SolMan entity id: {Id}, name: {Name}", nameof(AddRoles), solManEntity.Id, solManEntity.Name);
                }
                else
                {
                    Log.Warning("{method}: SAP SolMan entity {entityId}, attribute ParentId is empty. If a role is attached, it cannot be synchronized, so please re-save diagram in SolMan and try again.",
                                                    nameof(AddRoles),
                                                    solManEntity.Id);
                }
            }
            catch (Exception e)
            {
                Log.Error(
                                "{method}: Error:  Creating or connecting role  failed. SolMan entity id {solManEntity.Id}. Error message {ex.Message}. inner exception{inner}",
                                nameof(AddRoles), solManEntity.Id, e.Message, e.InnerException?.Data);
                throw;
            }
        }

        private void CreateDiagramElements(
                                                        Diagram diagram,
                                                        List<Entity> startEntities,
                                                        List<ContentModel> contentModelsList,
                                                        Dictionary<string, int> solManSymbioRelationDictionary,
                                                        Dictionary<int, List<Element>> symbioIndexToRelatedDictionary,
                                                        Dictionary<string, string> createdDiagrams,
                                                        ExternalSystemDataSolMan systemData,
                                                        JsonStructure jsonStructure
            )
        {
            // The counter starts at 0 and is incremented before each start entity, so the first
            // shape gets index 1. It is passed by ref through all the recursion, so indexes keep
            // growing across start entities. Example: if the first start's walk ends at 5, the
            // next start entity gets 6.
            int indexCounter = 0;
            foreach (var startEntity in startEntities)
            {
                indexCounter++;
                CreateOrConnectShapeForSymbio(startEntity, contentModelsList
                                                          , diagram, ref indexCounter, solManSymbioRelationDictionary, null, symbioIndexToRelatedDictionary,
                                                            createdDiagrams, systemData, jsonStructure);
            }
        }

        /// <summary>
        /// Creates the shape for one entity and then recurses into its successors. If the entity's
        /// GId already has a shape, it only adds the parent as a predecessor and returns. That
        /// early return stops the walk at merge points and on loops, so a cyclic diagram still
        /// finishes.
        /// </summary>
        private void CreateOrConnectShapeForSymbio(
                                                    Entity solManEntity,
                                                    List<ContentModel> contentModelsList,
                                                    Diagram diagram,
                                                    ref int indexCounter,
                                                    Dictionary<string, int> solManSymbioRelationDictionary,
                                                    string solManParentId,
                                                    Dictionary<int, List<Element>> symbioIndexToRelatedDictionary,
                                                    Dictionary<string, string> createdDiagrams,
                                                    ExternalSystemDataSolMan systemData,
                                                    JsonStructure jsonStructure
                                                    )
        {
            Log.Information("{method}: Creating or connecting shape started. SolMan entity id: {Id}, name: {Name}", nameof(CreateOrConnectShapeForSymbio), solManEntity.Id, solManEntity.Name);

            try
            {
                if (solManSymbioRelationDictionary.TryGetValue(solManEntity.GId, out var successorIndex))
                {
                    ConnectShapeWithPredecessor(contentModelsList, solManSymbioRelationDictionary, solManParentId, successorIndex);
                    return;
                }

                var newContentModel = new ContentModel();

                // The shape's index is fixed here from the caller's counter. It is the key in both
                // dictionaries and the value the content response reports back.
                var newContentShape = new ContentShapeInfo { Index = indexCounter };

                // Runs before the type check. If the type turns out to be empty, the new shape is
                // discarded along with its predecessor.
                SetPredecessor(solManSymbioRelationDictionary, solManParentId, newContentShape);

                string type = GetSymbioShapeType(solManEntity, diagram);
                string symbioName = GetTextValue(solManEntity.Name, diagram);
                // An empty type, meaning an unsupported concept or an unnamed sequence flow,
                // returns before the entity is recorded. Neither the entity nor anything reachable
                // only through it gets a shape.
                if (string.IsNullOrEmpty(type))
                    return;

                var symbioElement = new Element
                {
                    Type = type,
                };

                // Sub-process shapes get neither a name nor customSolmanid here; a name is set
                // only if ManageSubProcessReferences turns them into placeholders. FreeTask shapes
                // get a name but no customSolmanid.
                if (!type.Equals("subProcess"))
                {
                    CommonSymbioUtility.SetNameForEveryMandatoryLanguage(symbioName, systemData, symbioElement);
                    if (solManEntity.Layout.Concept != "FreeTask")
                        symbioElement.SetAttributeValue("customSolmanid", solManEntity.Id);
                }

                if (type == "task")
                {
                    string description = GetTextValue(solManEntity.Description, diagram);
                    // A text id with no text resolves to "Unassigned", and that value is treated
                    // as no description.
                    if (!string.IsNullOrWhiteSpace(description) && !description.Equals("Unassigned"))
                    {
                        foreach (var language in systemData.MandatoryLanguages)
                            symbioElement.SetAttributeValue("description", language, description.ToHtmlDecoded());
                    }

                    // The section node is found by the entity's Id and supplies the task type
                    // code.
                    var refProcessStepNode = jsonStructure.SectionNodes.FirstOrDefault(node => node.SectionNodeId == solManEntity.Id);

                    var taskType = GetTaskTypeForEntity(refProcessStepNode);
                    if (taskType != null)
                        symbioElement.SetAttributeValue("funcType", taskType);
                }

                newContentModel.ContentShapeInfo = newContentShape;
                newContentModel.Element = symbioElement;

                contentModelsList.Add(newContentModel);

                // Recorded before the related elements and successors are processed, so a link
                // that later leads back to this entity finds it and only adds a predecessor. The
                // early check above guarantees the GId is not yet a key, so Add does not throw on
                // a duplicate.
                solManSymbioRelationDictionary.Add(solManEntity.GId, indexCounter);

                ManageRelatedElements(indexCounter, solManEntity, symbioIndexToRelatedDictionary, systemData, jsonStructure, symbioElement, diagram);

                if (type.Equals("subProcess"))
                    ManageSubProcessReferences(solManEntity, diagram, createdDiagrams, symbioElement, symbioName, systemData);

                Log.Information("{method}: Creating or connecting shape finished. SolMan entity id: {solManEntity.Id}, name: {solManEntity.Name}", nameof(CreateOrConnectShapeForSymbio), solManEntity.Id, solManEntity.Name);

                // Recursion continues from here with this entity as the predecessor, sharing the
                // same counter and dictionaries.
                CreateSuccessors(solManEntity, diagram, contentModelsList, ref indexCounter, solManSymbioRelationDictionary, symbioIndexToRelatedDictionary, createdDiagrams, jsonStructure, systemData);
            }
            catch (Exception e)
            {
                Log.Error(
                                "{method}: Error:  Creating or connecting shape failed. SolMan entity id {solManEntity.Id}. Error message {ex.Message}. inner exception{inner}",
                                nameof(CreateOrConnectShapeForSymbio), solManEntity.Id, e.Message, e.InnerException?.Data);
                throw;
            }
        }

        private void CreateSuccessors(
                                        Entity predecessorEntity,
                                        Diagram diagram,
                                        List<ContentModel> contentModelsList,
                                        ref int indexCounter,
                                        Dictionary<string, int> solManSymbioRelationDictionary,
                                        Dictionary<int, List<Element>> symbioIndexToRelatedDictionary,
                                        Dictionary<string, string> createdDiagrams,
                                        JsonStructure jsonStructure,
                                        ExternalSystemDataSolMan systemData
                                      )
        {
            // For an ordinary entity, the candidates are its outgoing links. For a sequence-flow
            // entity, which is a labelled link turned into a condition shape, the candidate is the
            // link whose own Id equals the entity's GId, so the condition leads on to that link's
            // target.
            bool isSequenceFlow = predecessorEntity.Layout.Concept == "SequenceFlow";
            var relevantLinks = diagram.Links.Where(x => x.SourceId.Equals(predecessorEntity.GId));
            if (isSequenceFlow)
                relevantLinks = diagram.Links.Where(x => x.Id.Equals(predecessorEntity.GId));

            // The targets are collected eagerly into a set, so a target that two links reach is
            // visited only once from here.
            var successorHashSet = relevantLinks.Select(y => y.TargetId).ToHashSet();

            if (!isSequenceFlow)
            {
                // A named link becomes its own condition shape placed between source and target.
                // Example: gateway G has link L1 named "yes" to X and unnamed link L2 to Y, so the
                // set is {X, Y}. L1 is named, so X is removed from the set and the walk enters the
                // L1 condition shape, whose own successor is X. Y remains in the set and is
                // created below with G as its predecessor.
                foreach (var link in relevantLinks)
                {
                    var successorElement = diagram.Entities.Find(x => x.GId == link.Id);
                    if (!string.IsNullOrWhiteSpace(successorElement?.Name))
                    {
                        successorHashSet.Remove(link.TargetId);
                        indexCounter++;
                        CreateOrConnectShapeForSymbio(successorElement, contentModelsList, diagram, ref indexCounter, solManSymbioRelationDictionary, predecessorEntity.GId,
                                                      symbioIndexToRelatedDictionary, createdDiagrams, systemData, jsonStructure);
                    }
                }
            }

            // The counter is raised even when the target entity is missing or already has a shape,
            // so the indexes can have gaps.
            foreach (var successorGId in successorHashSet)
            {
                indexCounter++;
                var element = diagram.Entities.Find(x => x.GId.Equals(successorGId));
                if (element != null)
                    CreateOrConnectShapeForSymbio(element, contentModelsList, diagram, ref indexCounter, solManSymbioRelationDictionary, predecessorEntity.GId,
                                                  symbioIndexToRelatedDictionary, createdDiagrams, systemData, jsonStructure);
            }
        }

        // find elements without predecessors
        private List<Entity> FindStartElements(Diagram graphicDiagram)
        {
            // Only entities whose layout concept is in the supported list are considered. Any
            // incoming link, even one from an unsupported entity, rules an entity out as a start.
            // If every supported entity has a predecessor, as in a diagram that is a single loop,
            // there is no start and no content is built.
            var availableElements = SolManDiagramLayoutConcept.GetAvailableDiagramElements().ToHashSet();
            var elements = graphicDiagram.Entities.Where(x => availableElements.Contains(x.Layout.Concept));
            var startElements = new List<Entity>();
            foreach (var solManElement in elements)
            {
                var hasPredecessor = graphicDiagram.Links.Any(x => x.TargetId.Equals(solManElement.GId));
                if (!hasPredecessor)
                {
                    startElements.Add(solManElement);
                }
            }
            return startElements;
        }

        /// <summary>
        /// Returns the child section nodes of a node, replacing any child whose object type
        /// contains "GRP" with that child's own children, one level deep only. Example: children
        /// [P1, G], where G is a GRP node holding [P2, P3], give [P1, P2, P3].
        /// </summary>
        private List<SectionNode> GetChildNodes(string id, JsonStructure jsonStructure)
        {
            var nodes = new List<SectionNode>();
            foreach (var childId in GetChildrenIdsFromSolmanId(jsonStructure, id))
            {
                var child = GetNodeFromID(jsonStructure, childId);
                if (child?.SectionNodeObjectType.Contains("GRP") == true)
                {
                    foreach (var grandChildId in GetChildrenIdsFromSolmanId(jsonStructure, childId))
                    {
                        var grandChild = GetNodeFromID(jsonStructure, grandChildId);
                        if (grandChild != null)
                        {
                            nodes.Add(grandChild);
                        }
                    }
                }
                else
                {
                    nodes.Add(child);
                }
            }

            return nodes;
        }

        /// <summary>
        /// Returns a new list holding the child ids stored for the id in SectionStructures. If the
        /// id is missing or has no children, it returns an empty list, so callers can loop without
        /// null checks.
        /// </summary>
        private List<string> GetChildrenIdsFromSolmanId(JsonStructure jsonStructure, string solManDiagramElementId)
        {
            jsonStructure.SectionStructures.TryGetValue(solManDiagramElementId, out var childrenNodeIds);
            if (childrenNodeIds?.Count > 0)
            {
                return childrenNodeIds.ToList();
            }

            return new List<string>();
        }

        private string GetGatewayType(Entity solManEntity)
        {
            Log.Information("GetGatewayType: Getting gateway type started. Element id " + solManEntity.Id);
            try
            {
                // A layout with no decorator gives null, which falls back to "Normal" and so to
                // ruleXor.
                string gatewayDecoratorType = GetXMLNodeValueFromSolMan(solManEntity.Layout.Decorator, "DECORATOR1") ?? "Normal";
                return GetSymbioGatewayType(gatewayDecoratorType);
            }
            catch (Exception e)
            {
                Log.Error("GetGatewayType: Error:  Getting gateway type failed. Element id " + solManEntity.Id + ".Error message " + e.Message);
                throw;
            }
        }

        private SectionNode GetNodeFromID(JsonStructure jsonStructure, string nodeId)
        {
            return jsonStructure.SectionNodes.FirstOrDefault(x => x.SectionNodeId.Equals(nodeId));
        }

        /// <summary>
        /// The parent id is matched against entity Id first and GId second. If neither matches, the
        /// parent id itself is returned and used as the role id, and a warning is logged.
        /// </summary>
        private string GetRefIDFromGUID(string solManParentId, Diagram diagram)
        {
            var solManLane = diagram.Entities.Find(x => x.Id.Equals(solManParentId)) ?? diagram.Entities.Find(x => x.GId.Equals(solManParentId));

            if (solManLane == null)
            {
                Log.Warning("{methodName}: Unable to determine lane for the ParentId={parentId}", nameof(GetRefIDFromGUID), solManParentId);
                return solManParentId;
            }

            return solManLane.RefId;
        }

        private string GetRelatedKey(string type, Element symbioElement)
        {
            switch (type)
            {
                case "bestPracticeTask":
                    return "nonLocalBestPracticeTasks";
                case "role":
                    if (symbioElement.Type.Equals("task"))
                        return "responsibleRole";
                    return "executiveRole";
                case "knowledgeStructureDocument":
                    return "guidelines";
                case "applicationService":
                    return "transactions";
                default:
                    return null;
            }
        }

        private string GetSubProcessType(Entity solManEntity, Diagram diagram)
        {
            // A sub-process entity becomes a real subProcess only if the diagram holds a
            // collection keyed by its GId. Otherwise it becomes a placeholder.
            return diagram.Collections.Any(x => x.Id.Equals(solManEntity.GId)) ? "subProcess" : "processInterfacePlaceholder";
        }

        /// <summary>
        /// Unknown decorator values fall back to ruleXor, the same result as the "Normal" default.
        /// </summary>
        private string GetSymbioGatewayType(string gatewayDecoratorType)
        {
            switch (gatewayDecoratorType)
            {
                // Or
                case "Inclusive":
                case "Event":
                    return "ruleOr";
                // Xor
                case "Marker":
                case "Normal":
                case "StartEvent":
                case "Complex":
                    return "ruleXor";
                //And
                case "Parallel":
                case "StartParallelEvent":
                    return "ruleAnd";
                default:
                    return "ruleXor";
            }
        }

        /// <summary>
        /// Loads the saved diagram content and returns the shape id of the first entry whose
        /// VersionId, as text, equals the given id. It returns null when the content, its elements
        /// or a match is missing.
        /// </summary>
        private string GetSymbioShapeId(string symbioDiagramId, string symbioElementId, ExternalSystemDataSolMan systemData)
        {
            var symbioDiagramElement = _symbioService.GetContent(symbioDiagramId, systemData.SymbioApiUrl, systemData.SymbioToken);
            var shapeCollection = symbioDiagramElement?.Elements?.Where(x => x.VersionId.ToString().Equals(symbioElementId));

            var shapeCollectionFirst = shapeCollection?.FirstOrDefault();

            return shapeCollectionFirst?.Properties.ShapeId.ToString();
        }

        private string GetSymbioShapeType(Entity solManEntity, Diagram diagram)
        {
            // An entity Type of "SUBPROCESS" is checked before the layout concept and takes
            // precedence over it. An empty return marks the entity as unsupported.
            string solManShapeType = solManEntity.Layout.Concept;

            if (solManEntity.Type.Equals("SUBPROCESS"))
                return GetSubProcessType(solManEntity, diagram);

            switch (solManShapeType)
            {
                case "StartEvent": return "evStart";
                case "EndEvent": return "evEnd";
                case "IntermediateEvent": return "evIntermediate";
                case "Gateway": return GetGatewayType(solManEntity);
                case "FreeTask":
                case "Task": return "task";
                case "SequenceFlow":
                    // Only named sequence flows become condition shapes. A missing ParentId is
                    // filled from the flow's source entity, which changes the SolMan entity
                    // itself, so that AddRoles can later find a lane for the condition.
                    if (!string.IsNullOrWhiteSpace(solManEntity.Name))
                    {
                        string parentId = diagram.Links.Find(x => x.Id == solManEntity.GId)?.SourceId;
                        if (string.IsNullOrWhiteSpace(solManEntity.ParentId) && !string.IsNullOrWhiteSpace(parentId))
                            solManEntity.ParentId = diagram.Entities.Find(x => x.GId == parentId)?.ParentId;

                        return "condition";
                    }
                    return string.Empty;
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Maps the DIATASKTYPE code of the matching section node to a Symbio function type, for
        /// example "01" to funcTypeSendTask. A missing node or an unlisted code returns null, and
        /// then no funcType is set.
        /// </summary>
        private string GetTaskTypeForEntity(SectionNode refProcessStepNode)
        {
            if (refProcessStepNode == null)
                return null;

            var taskType = refProcessStepNode.GetAttributeValue("DIATASKTYPE");

            switch (taskType)
            {
                case "01": return "funcTypeSendTask";
                case "02": return "funcTypeReceiveTask";
                case "03": return "funcTypeServiceTask";
                case "04": return "funcTypeUserTask";
                case "05": return "funcTypeManualTask";
                case "06": return "funcTypeScriptTask";
                case "07": return "funcTypeBusinessRuleTask";
                default: return null;
            }
        }

        /// <summary>
        /// Resolves a SolMan text id through the diagram's text table. A blank id, or an id with no
        /// text, yields "Unassigned", which is used unchanged as a shape name.
        /// </summary>
        private string GetTextValue(string textId, Diagram diagram)
        {
            if (string.IsNullOrWhiteSpace(textId))
                return "Unassigned";

            var text = diagram.Texts.Find(x => x.Id.Equals(textId))?.Text;
            return text ?? "Unassigned";
        }

        /// <summary>
        /// Runs the four relation gatherers in a fixed order: best practice task, role, guidelines,
        /// transactions. All of them append to the list queued under this shape's index. The
        /// relations themselves are written only later, by AddRelatedForContentElement. Any
        /// exception aborts the whole synchronization.
        /// </summary>
        private void ManageRelatedElements(int indexCounter, Entity solManEntity,
                                                  Dictionary<int, List<Element>> symbioIndexToRelatedDictionary,
                                                  ExternalSystemDataSolMan systemData, JsonStructure jsonStructure, Element symbioElement,
                                                  Diagram diagram)
        {
            Log.Information("ManageRelatedElements: Setting related elements started. SolMan entity id " + solManEntity.Id);
            try
            {
                string solManEntityType = solManEntity.Layout.Concept;

                AddRelatedBestPracticeTask(indexCounter, solManEntity, symbioIndexToRelatedDictionary
                                                                , solManEntityType, systemData, jsonStructure);

                AddRoles(indexCounter, solManEntity, symbioIndexToRelatedDictionary, systemData, jsonStructure, diagram);

                AddRelatedDocumentsToContent(indexCounter, solManEntity, symbioIndexToRelatedDictionary, systemData, jsonStructure, symbioElement);
                AddRelatedExecutablesToContent(indexCounter, solManEntity, symbioIndexToRelatedDictionary, systemData, jsonStructure, symbioElement);
            }
            catch (Exception e)
            {
                Log.Error($"{nameof(ManageRelatedElements)}: Error: Setting related elements failed. SolMan entity id {solManEntity.Id}. Error message {e.Message}");
                throw;
            }
        }

        /// <summary>
        /// Sub process might have multiple diagram references. By definition only one diagram reference is default.
        /// If symbio sub process has empty diagram reference attribute and solman element has default diagram reference,
        /// we will set it to default one
        /// </summary>        
        private void ManageSubProcessReferences(
                                                    Entity solManEntity,
                                                    Diagram diagram,
                                                    Dictionary<string, string> createdDiagrams,
                                                    Element symbioElement,
                                                    string symbioName,
                                                    ExternalSystemDataSolMan systemData
                                                )
        {
            Log.Information("{method}: Setting reference to a sub process started. Entity ID: {entityId}", nameof(ManageSubProcessReferences), solManEntity.Id);
            try
            {
                bool isSuccess = false;
                bool isDefaultSet = false;

                // A sub-process entity can own several reference collections, matched to it by the
                // entity's GId.
                var collections = diagram.Collections.Where(x => x.Id.Equals(solManEntity.GId)).ToList();
                foreach (var collection in collections)
                {
                    // First pass: only a collection marked as default, whose diagram is already in
                    // createdDiagrams, is accepted.
                    isSuccess = TrySetSubProcessReference(diagram, createdDiagrams, symbioElement, collection, true);
                    if (isSuccess)
                    {
                        break;
                    }
                }

                // The second pass runs only when there is exactly one collection, and it accepts
                // that collection even without the default flag. With two or more collections and
                // no usable default, nothing is linked.
                if (!isSuccess && collections.Count == 1)
                    isDefaultSet = TrySetSubProcessReference(diagram, createdDiagrams, symbioElement, collections.FirstOrDefault(), false);

                // if not found mark element as placeholder
                if (!isSuccess && !isDefaultSet)
                {
                    Log.Warning(
                        "{method}: Warning: Sub process that references to another process doesn't have any diagram reference or it has more diagram references but not a default. Please choose a diagram reference or choose a default one if there are more than one. SolMan entity id {entId}.",
                                                                nameof(ManageSubProcessReferences), solManEntity.Id);

                    // Without a link, the shape becomes a placeholder. Its name is set here, with
                    // a suffix, because subProcess shapes got no name earlier.
                    symbioElement.Type = "processInterfacePlaceholder";

                    string newName = symbioName + "_NoDiagramlink";
                    CommonSymbioUtility.SetNameForEveryMandatoryLanguage(newName, systemData, symbioElement);
                }
            }
            catch (Exception e)
            {
                Log.Error("{method}: Error: Setting reference to a sub process failed. SolMan entity id {nodeId}. Error message {msg}",
                                           nameof(ManageSubProcessReferences), solManEntity.Id, e.Message);
                throw;
            }
        }

        /// <summary>
        /// Resolves the collection to the entity whose Id equals its CollectionId and reads
        /// DIAGRAM_UID from that entity's data. When searchForDefault is true it also reads
        /// IS_DEFAULT; when it is false, the flag is taken as set. Only a referenced diagram
        /// already present in createdDiagrams is linked, by setting the element's VersionId to that
        /// Symbio diagram id.
        /// </summary>
        private bool TrySetSubProcessReference(Diagram diagram, Dictionary<string, string> createdDiagrams, Element symbioElement
                                              , CollectionSolMan collection, bool searchForDefault)
        {
            if (string.IsNullOrWhiteSpace(collection.CollectionId))
            {
                return false;
            }

            // Find which diagram reference we dealing with
            var diagramDataEntity = diagram.Entities.Find(x => x.Id.Equals(collection.CollectionId));
            if (diagramDataEntity == null)
                return false;

            var data = diagramDataEntity.Data;
            var diagramReferenceId = GetXMLNodeValueFromSolMan(data, "DIAGRAM_UID");
            var isDefaultStr = string.Empty;

            if (searchForDefault)
                isDefaultStr = GetXMLNodeValueFromSolMan(data, "IS_DEFAULT");
            else
                isDefaultStr = "X";

            if (isDefaultStr.Equals("X") && createdDiagrams.TryGetValue(diagramReferenceId, out var symbioDiagramIdString))
            {

                // Guid.Parse throws on a value that is not a GUID. The exception reaches
                // ManageSubProcessReferences, which logs it and rethrows.
                symbioElement.VersionId = Guid.Parse(symbioDiagramIdString);

                return true;
            }

            return false;
        }
    }
}
