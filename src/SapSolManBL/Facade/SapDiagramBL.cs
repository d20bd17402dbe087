/*
 * Converts Symbio process diagrams into the SolMan export model held in a JsonStructure.
 * SynchronizeDiagram and SynchronizeSubProcess both follow the same path: fetch the diagram
 * content from the Symbio REST service, add group and section nodes (diagrams, process steps,
 * process links), then build a Diagram with one pool. The Diagram is filled by a depth-first walk
 * that starts at every element without predecessors and follows successors, adding one entity per
 * element and an edge back to its predecessor. Condition elements get no entity; instead their
 * name labels the edges leading on from them. A sub-process that is a child of the diagram's
 * element can start a nested SynchronizeDiagram, which appends its own Diagram to the same
 * JsonStructure. Tenant settings (the sub-process reference flag, the token and the URL) are read
 * from the config store by blocking on the async call.
 */
using Symbio.Service.Core.ConfigStore;
using Symbio.Service.Core.Data;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SolManConnector.SapSolManService.Model.SymbioExportStructure;
using static SolManConnector.SapSolManService.HelperServices.CommonSymbioUtility;
using SolManConnector.SapSolManService.Model.SymbioExportStructure.Graphic;
using Serilog;
using SolManConnector.SapSolManService.HelperServices;
using SolManConnector.SapSolManBL.ImportBL;

namespace SolManConnector.SapSolManBL.Facade
{
    /// <summary>
    /// Stateless apart from the three injected services, so one instance can serve many diagrams,
    /// but each JsonStructure passed in is changed in place.
    /// </summary>
    public class SapDiagramBL : ISapDiagramBL
    {
        /// <summary>
        /// Holds per-tenant values under keys built from SymbioTenantId, such as "syncReferences_",
        /// "token_" and "symbioUrl_".
        /// </summary>
        private readonly IConfigStore _configStore;

        /// <summary>
        /// Picks the diagram element implementation for each content element, based on the element,
        /// the root element and the sub-process reference flag.
        /// </summary>
        private readonly DiagramElementsFactory.IDiagramElementFactory _diagramElementFactory;

        /// <summary>
        /// REST client used to fetch diagram content, related best-practice tasks and the process
        /// facets of sub-processes.
        /// </summary>
        private readonly SymbioServiceBL.ISymbioRestBL _symbioService;

        public SapDiagramBL(SymbioServiceBL.ISymbioRestBL symbioService, DiagramElementsFactory.IDiagramElementFactory diagramElementFactory, IConfigStore configStore)
        {
            _symbioService = symbioService;
            _diagramElementFactory = diagramElementFactory;
            _configStore = configStore;
        }
        
        /// <summary>
        /// When parentId is given, the group id is seeded from it instead of from the element, so a
        /// nested diagram's links land in the root's group. Each sub-process gets a REF_PROC
        /// section node whose artifact id is seeded from the concatenated diagram and sub-process
        /// ids; the same pair gives the same seed, and ParentChildRelationExists keeps a second
        /// copy out of the group.
        /// </summary>
        public void AddProcessLinkReferenceNodes(Element element, JsonStructure jsonStructure, string diagramGroupId, string processId, IEnumerable<Element> subProcessesInDiagram, string parentId)
        {
            string plgId;
            if (string.IsNullOrEmpty(parentId))
                plgId = IdentityManager.GetSolManIds(Convert.ToString(element.Id), "PROCLINKGRP", 22);
            else
                plgId = IdentityManager.GetSolManIds(Convert.ToString(parentId), "PROCLINKGRP", 22);

            jsonStructure.SetGroupNode(plgId, "Process Links", "PROCLINKGRP", processId);

            foreach (var subProcess in subProcessesInDiagram)
            {
                // The referenced id is seeded the same way as a pool or process id ("ELEMENT",
                // 22), which links the reference to that process node.
                string subProcessId = IdentityManager.GetSolManIds(Convert.ToString(subProcess.Id), "ELEMENT", 22);
                string artifactRefId = IdentityManager.GetSolManIds($"{element.Id}{subProcess.Id}", "ARTIFACTREFID", 22);

                if (!jsonStructure.ParentChildRelationExists(plgId, artifactRefId))
                {
                    jsonStructure.ElementNameHolder.SetElementName(diagramGroupId, "Process");
                    jsonStructure.SectionNodes.Add(new SectionNode(artifactRefId, "REF_PROC", "", subProcessId));
                    jsonStructure.SetNodeStructure(artifactRefId, plgId);
                }
            }
        }

        /// <summary>
        /// Does nothing when the content has no "task" elements, so no empty "Process Steps" group
        /// is created. As with process links, a non-empty parentId seeds the group id so nested
        /// diagrams share the root's group.
        /// </summary>
        public void AddProcessStepsNodes(Element element, JsonStructure jsonStructure, ElementCollection<Element<ElementContentProperties>> diagramElements, string processId, string parentId, DummySolManIds dummySolManIds, ExternalSystemDataSolMan systemData)
        {
            if (diagramElements.Elements.Any(e => e.Type == "task"))
            {
                string pstgId = string.Empty;
                if (string.IsNullOrEmpty(parentId))
                    pstgId = IdentityManager.GetSolManIds(Convert.ToString(element.Id), "PROCSTEPGRP", 22);
                else
                    pstgId = IdentityManager.GetSolManIds(Convert.ToString(parentId), "PROCSTEPGRP", 22);

                jsonStructure.SetGroupNode(pstgId, "Process Steps", "PROCSTEPGRP", processId);
                
                foreach(var taskElement in diagramElements.Elements.Where(x => x.Type.Equals("task")))
                {
                    // Has a side effect: it writes a BestPracticeId attribute onto the task
                    // instance, which is the same object later walked by the diagram traversal.
                    var originalId = GetProcessStepOriginalId(taskElement, dummySolManIds, systemData);

                    jsonStructure.AddProcessStepReferenceNode(taskElement, pstgId, originalId);
                }

            }
        }

        /// <summary>
        /// Order matters: node structures are built before the diagram, and the Diagram is added to
        /// the JsonStructure only after the traversal completes. Empty content, or content holding
        /// a task repository, returns without adding anything.
        /// </summary>
        public void SynchronizeDiagram(Element element, JsonStructure jsonStructure, ExternalSystemDataSolMan systemData, Element rootElement, DummySolManIds dummySolManIds)
        {
            Log.Information($"{nameof(SynchronizeDiagram)}: Diagram synchronization started for elementId: '{element.Id}'.");

            try
            {
                var diagramElements = GetDiagramElements(element, systemData);

                if (!ValidateDiagramElements(element, diagramElements))
                    return;

                // A null rootElement marks a top-level call; a nested call from
                // SynchronizeSecondaryDiagram passes the root along, so node ids are seeded from
                // the root's id instead of this element's.
                string rootSubProcessId = rootElement == null ? string.Empty : Convert.ToString(rootElement.Id);

                CreateNodeStructureForDiagram(element, jsonStructure, diagramElements, dummySolManIds, systemData, rootSubProcessId);

                var diagram = new Diagram();
                // The diagram and pool ids are all seeded from this element's id, with
                // 22-character ids for Id and 32-character ids for GId; the pool's GId ties it to
                // the diagram's GId.
                string diagramId = IdentityManager.GetSolManIds(Convert.ToString(element.Id), "PROCDIA", 22);
                string diagramGId = IdentityManager.GetSolManIds(Convert.ToString(element.Id), "NAME", 32);
                string poolId = IdentityManager.GetSolManIds(Convert.ToString(element.Id), "ELEMENT", 22);
                string poolGId = IdentityManager.GetSolManIds(Convert.ToString(element.Id), "ELEMENT", 32);

                // 1033 is the LCID for English (United States), so the English name is used as the
                // diagram text.
                string text = element.GetAttributeValue<string>("name", 1033);

                diagram.SetGraphAttributes(diagramId, text, diagramGId, "COLLABDIA");
                diagram.AddPoolToDiagram(poolId, poolGId, diagramGId);

                var elementsWithoutPredecessors = GetElementsWithoutPredecessors(diagramElements);

                // If every element has a predecessor (for example a closed loop), there is no
                // start point. The node structures are already added at this point, but no Diagram
                // is appended.
                if (elementsWithoutPredecessors == null || elementsWithoutPredecessors.Count == 0)
                    return;

                foreach (var elementWithoutPredecessors in elementsWithoutPredecessors)
                {
                    // The first call has no predecessor, so the start element gets an entity but
                    // no incoming edge. When there is no root, this element acts as root for the
                    // factory and for nested diagrams.
                    SynchronizeDiagramElement(jsonStructure, diagram, elementWithoutPredecessors, null, rootElement ?? element, element, systemData, diagramElements, string.Empty, dummySolManIds);
                }

                jsonStructure.Graphic.GraphicNode.Diagrams.Add(diagram);

                Log.Information($"{nameof(SynchronizeDiagram)}: Diagram synchronization finished for elementId: '{element.Id}'.");
            }
            catch (Exception ex)
            {
                Log.Error($"{nameof(SynchronizeDiagram)}: Error synchronization diagram for elementId: '{element.Id}'. {ex.Message}.");
                // Rethrown after logging, so the caller decides whether one failed diagram stops
                // the whole export.
                throw;
            }
        }

        /// <summary>
        /// A variant of SynchronizeDiagram for a process diagram that belongs to
        /// mainProcessElement. The SolMan ids stored on the elements (customSolmanid,
        /// customSolmangroupid) take precedence over generated ids, and the diagram type comes from
        /// the element instead of being fixed to COLLABDIA.
        /// </summary>
        public void SynchronizeSubProcess(Element processDiagramElement, Element mainProcessElement, JsonStructure jsonStructure, ExternalSystemDataSolMan systemData, Element rootElement, DummySolManIds dummySolManIds, Dictionary<string, string> processChildGroups)
        {
            Log.Information($"{nameof(SynchronizeSubProcess)}: Diagram synchronization started for elementId: '{processDiagramElement.Id}'.");

            try
            {
                var diagramElements = GetElementContents(processDiagramElement, systemData);

                // When the caller has no "PROCSTEPGRP" entry, psrGroupId stays null and
                // CreateNodeStructureForDiagramV2 generates one from the diagram element's id.
                processChildGroups.TryGetValue("PROCSTEPGRP", out string psrGroupId);
                CreateNodeStructureForDiagramV2(processDiagramElement, mainProcessElement, jsonStructure, diagramElements, dummySolManIds, systemData, psrGroupId);

                var diagram = new Diagram();
                var diagramIdAttVal = processDiagramElement.GetAttributeValue<string>("customSolmanid");
                // A stored SolMan id wins, so re-exporting an element that already exists in
                // SolMan keeps its id; blank or whitespace values fall back to the generated one.
                string diagramId = string.IsNullOrWhiteSpace(diagramIdAttVal) ? IdentityManager.GetSolManIds(Convert.ToString(processDiagramElement.Id), "PROCDIA", 22) : diagramIdAttVal;
                string diagramGId = IdentityManager.GetSolManIds(Convert.ToString(processDiagramElement.Id), "NAME", 32);
                var processIdAttVal = mainProcessElement.GetAttributeValue<string>("customSolmanid");
                string processId = string.IsNullOrWhiteSpace(processIdAttVal) ? IdentityManager.GetSolManIds(Convert.ToString(mainProcessElement.Id), "ELEMENT", 22) : processIdAttVal;
                // The pool's Id comes from the main process, but its GId is seeded from the
                // diagram element, so two diagrams of one process get distinct pool GIds.
                string processGId = IdentityManager.GetSolManIds(Convert.ToString(processDiagramElement.Id), "ELEMENT", 32);

                string diagramText = processDiagramElement.GetAttributeValue<string>("name", 1033);
                // Can be null or any stored string; only "PROCDIA" gets the lane re-parenting
                // below.
                string diagramType = processDiagramElement.GetAttributeValue<string>("customSolmandiagramtype");

                diagram.SetGraphAttributes(diagramId, diagramText, diagramGId, diagramType);
                diagram.AddPoolToDiagram(processId, processGId, diagramGId);

                // Same early exit as SynchronizeDiagram: without a start element, the Diagram is
                // dropped while the nodes stay.
                var elementsWithoutPredecessors = GetElementsWithoutPredecessors(diagramElements);
                if (elementsWithoutPredecessors == null || elementsWithoutPredecessors.Count == 0)
                    return;

                foreach (var elementWithoutPredecessors in elementsWithoutPredecessors)
                {
                    SynchronizeDiagramElement(jsonStructure, diagram, elementWithoutPredecessors, null, rootElement ?? processDiagramElement,
                        processDiagramElement, systemData, diagramElements, string.Empty, dummySolManIds);
                }

                // Runs after the walk so that every lane entity created by the factories exists.
                // It then hangs each lane under the process id instead of wherever the factory
                // placed it.
                if (diagramType == "PROCDIA")
                {
                    diagram.Entities.Where(x => x.Type == "LANE").ToList().ForEach(x => x.ParentId = processId);
                }

                jsonStructure.Graphic.GraphicNode.Diagrams.Add(diagram);

                Log.Information($"{nameof(SynchronizeSubProcess)}: Diagram synchronization finished for elementId: '{processDiagramElement.Id}'.");
            }
            catch (Exception ex)
            {
                Log.Error($"{nameof(SynchronizeSubProcess)}: Error synchronization diagram for elementId: '{processDiagramElement.Id}'. {ex.Message}.");
                throw;
            }
        }

        /// <summary>
        /// Each call rereads the sub-process reference flag from the config store (a blocking read
        /// per element) before asking the factory for the matching diagram element. The edge runs
        /// from the predecessor's id to this element's id, both taken through ReturnElementId, and
        /// is labelled with conditionName, which is empty unless a condition came between them.
        /// </summary>
        private void AddElementAndConnectWithPredecessor(JsonStructure jsonStructure, Diagram diagram, Element<ElementContentProperties> element, Element<ElementContentProperties> predecessorElement, Element rootElement, ExternalSystemDataSolMan systemData, string conditionName)
        {
            bool syncSubProcessReferences = GetSyncSubProcessReferenceFlag(systemData);
            var diagramElement = _diagramElementFactory.CreateDiagramElement(element, rootElement, syncSubProcessReferences);
            diagramElement.CreateAndAddEntityToDiagram(jsonStructure, diagram, element, rootElement, systemData);

            if (predecessorElement != null)
            {
                var elementId = ReturnElementId(element);

                var predecessorId = ReturnElementId(predecessorElement);
                diagram.ConnectWithPredecessor(Convert.ToString(elementId), Convert.ToString(predecessorId), conditionName);
            }
        }

        /// <summary>
        /// Builds the nodes in this order: the "Diagrams" group, the diagram section node, the
        /// process steps and then the process links. Process links are added only when the diagram
        /// contains sub-processes and the tenant flag is on. A non-empty rootSubProcessId seeds the
        /// group and process ids, so all nested diagrams feed one set of groups.
        /// </summary>
        private void CreateNodeStructureForDiagram(Element element, JsonStructure jsonStructure, ElementCollection<Element<ElementContentProperties>> diagramElements, DummySolManIds dummySolManIds, ExternalSystemDataSolMan systemData, string rootSubProcessId = "")
        {
            Log.Verbose($"{nameof(CreateNodeStructureForDiagram)}: Started creating node structures for diagram for element: ElementId = '{element.Id}'");

            try
            {
                string diagramGroupId = string.Empty;
                string processId = string.Empty;

                if (string.IsNullOrEmpty(rootSubProcessId))
                {
                    diagramGroupId = IdentityManager.GetSolManIds(Convert.ToString(element.Id), "DIAGRAMGRP", 22);
                    processId = IdentityManager.GetSolManIds(Convert.ToString(element.Id), "ELEMENT", 22);
                }
                else
                {
                    diagramGroupId = IdentityManager.GetSolManIds(Convert.ToString(rootSubProcessId), "DIAGRAMGRP", 22);
                    processId = IdentityManager.GetSolManIds(Convert.ToString(rootSubProcessId), "ELEMENT", 22);
                }

                jsonStructure.SetGroupNode(diagramGroupId, "Diagrams", "DIAGRAMGRP", processId);

                jsonStructure.AddProcessDiagramSectionNode(element, diagramGroupId, systemData, _symbioService);
                    
                AddProcessStepsNodes(element, jsonStructure, diagramElements, processId, rootSubProcessId, dummySolManIds, systemData);

                var subProcessesInDiagram = diagramElements.Elements.Where(x => x.Type.Equals("subProcess"));
                bool syncSubProcessReferences = GetSyncSubProcessReferenceFlag(systemData);
                
                // The single & evaluates both sides, but both values are already computed, so the
                // result is the same as with &&.
                if (subProcessesInDiagram.Any() & syncSubProcessReferences)
                {
                    AddProcessLinkReferenceNodes(element, jsonStructure, diagramGroupId, processId, subProcessesInDiagram, rootSubProcessId);
                }

                Log.Verbose($"{nameof(CreateNodeStructureForDiagram)}: Finished creating node structures for diagram for element: ElementId = '{element.Id}'");
            }
            catch (Exception ex)
            {
                Log.Error($"{nameof(CreateNodeStructureForDiagram)}: Error creating node structures for diagram for element: ElementId = '{element.Id}'. {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Unlike the first version, this one adds no "Diagrams" group node and no process-link
        /// references. The diagram section goes into the main process's group, which is either
        /// stored on the element or generated from its id.
        /// </summary>
        private void CreateNodeStructureForDiagramV2(Element element, Element mainProcessElement, JsonStructure jsonStructure, ElementCollection<Element<ElementContentProperties>> diagramElements, DummySolManIds dummySolManIds, ExternalSystemDataSolMan systemData, string psrGroupId)
        {
            Log.Verbose($"{nameof(CreateNodeStructureForDiagram)}: Started creating node structures for diagram for element: ElementId = '{element.Id}'");

            try
            {
                var diagramGroupIdAttVal = mainProcessElement.GetAttributeValue<string>("customSolmangroupid");
                string diagramGroupId = string.IsNullOrWhiteSpace(diagramGroupIdAttVal) ? IdentityManager.GetSolManIds(Convert.ToString(mainProcessElement.Id), "DIAGRAMGRP", 22) : diagramGroupIdAttVal;
                var processIdAttVal = mainProcessElement.GetAttributeValue<string>("customSolmanid");
                string processId =  string.IsNullOrWhiteSpace(processIdAttVal) ? IdentityManager.GetSolManIds(Convert.ToString(mainProcessElement.Id), "ELEMENT", 22) : processIdAttVal;

                jsonStructure.AddProcessDiagramSectionNode(element, diagramGroupId, systemData, _symbioService);

                if (diagramElements.Elements.Any(e => e.Type == "task"))
                {
                    // A group id supplied by the caller is reused, so steps from several diagrams
                    // of one process collect in one group; otherwise an id seeded from this
                    // diagram element is used.
                    if (string.IsNullOrWhiteSpace(psrGroupId))
                        psrGroupId = IdentityManager.GetSolManIds(Convert.ToString(element.Id), "PROCSTEPGRP", 22);
                    
                    jsonStructure.SetGroupNode(psrGroupId, "Process Steps", "PROCSTEPGRP", processId);
                    
                    foreach (var taskElement in diagramElements.Elements.Where(x => x.Type.Equals("task")))
                    {
                        var originalId = GetProcessStepOriginalId(taskElement, dummySolManIds, systemData);

                        jsonStructure.AddProcessStepReferenceNode(taskElement, psrGroupId, originalId);
                    }

                }

                Log.Verbose($"{nameof(CreateNodeStructureForDiagram)}: Finished creating node structures for diagram for element: ElementId = '{element.Id}'");
            }
            catch (Exception ex)
            {
                Log.Error($"{nameof(CreateNodeStructureForDiagram)}: Error creating node structures for diagram for element: ElementId = '{element.Id}'. {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Reads the content of the element's version, using the URL and token carried in
        /// systemData rather than the ones in the config store.
        /// </summary>
        private ElementCollection<Element<ElementContentProperties>> GetDiagramElements(Element element, ExternalSystemDataSolMan systemData)
        {
            Log.Verbose($"{nameof(GetDiagramElements)}: Started getting the diagram elements for element: ElementId = '{element.Id}'");

            ElementCollection<Element<ElementContentProperties>> diagramElements = _symbioService.GetContent(
                Convert.ToString(element.VersionId),
                systemData.SymbioApiUrl,
                systemData.SymbioToken);

            Log.Verbose($"{nameof(GetDiagramElements)}: Finished getting the diagram elements for element: ElementId = '{element.Id}'");

            return diagramElements;
        }

        /// <summary>
        /// Reads the same version through the element-content endpoint for "Processes" at "Detail"
        /// level, which is the call used by the sub-process path.
        /// </summary>
        private ElementCollection<Element<ElementContentProperties>> GetElementContents(Element element, ExternalSystemDataSolMan systemData)
        {
            Log.Verbose($"{nameof(GetDiagramElements)}: Started getting the diagram elements for element: ElementId = '{element.Id}'");

            ElementCollection<Element<ElementContentProperties>> diagramElements = _symbioService.GetElementContent(
                Convert.ToString(element.VersionId),
                "Processes",
                "Detail",
                systemData.SymbioApiUrl,
                systemData.SymbioToken);

            Log.Verbose($"{nameof(GetDiagramElements)}: Finished getting the diagram elements for element: ElementId = '{element.Id}'");

            return diagramElements;
        }

        /// <summary>
        /// Start points of the walk. For example, with A→B and a separate C, this returns [A, C].
        /// Each element must have a non-null Predecessors collection, or the Any call throws.
        /// </summary>
        private List<Element<ElementContentProperties>> GetElementsWithoutPredecessors(ElementCollection<Element<ElementContentProperties>> diagramElements)
        {
            Log.Verbose("GetElementsWithoutPredesccesors: Started getting elements without predecessors.");

            var elementsWithoutPredecessors = new List<Element<ElementContentProperties>>();

            foreach (var element in diagramElements.Elements)
            {
                if (!element.Properties.Predecessors.Any())
                {
                    elementsWithoutPredecessors.Add(element);
                }
            }

            Log.Verbose($"{nameof(GetElementsWithoutPredecessors)}: Started getting elements without predecessors. Count = {elementsWithoutPredecessors.Count}.");

            return elementsWithoutPredecessors;
        }

        /// <summary>
        /// Unlike the content reads, this takes the token and URL from the config store by tenant
        /// id, blocking on both reads.
        /// </summary>
        private Element GetProcessElement(string id, ExternalSystemDataSolMan systemData)
        {
            var symbioToken = _configStore.GetAsync($"token_{systemData.SymbioTenantId}").Result;
            var symbioApiUrl = _configStore.GetAsync($"symbioUrl_{systemData.SymbioTenantId}").Result;

            return _symbioService.GetProcessFacetElement(id, symbioApiUrl, symbioToken);
        }

        /// <summary>
        /// Decides in priority order: a related best-practice task's SolMan id, then the non-SAP
        /// dummy id, then the SAP dummy id. For example, a task whose only related element is a
        /// system that is neither an application service nor stereotyped logicalComponentGroup
        /// gives (false,false) for transactions and (false,true) for systems, so it gets the
        /// non-SAP dummy. A task with no related elements at all, or with any SAP-classified one,
        /// gets the SAP dummy.
        /// </summary>
        private string GetProcessStepOriginalId(Element<ElementContentProperties> taskElement, DummySolManIds dummySolManIds, ExternalSystemDataSolMan systemData)
        {
            var bestPracticeTaskId = GetRelatedBestPracticeTaskSolManId(taskElement, systemData);
            if(!string.IsNullOrEmpty(bestPracticeTaskId))
            {
                // CultureInfo.InvariantCulture.LCID is 127, so the attribute is stored under the
                // invariant locale and not the English one used for names.
                taskElement.SetAttributeValue<string>("BestPracticeId", CultureInfo.InvariantCulture.LCID, bestPracticeTaskId);
                return bestPracticeTaskId ;
            }
            else
            {
                var hasSapRelated = TaskHasSapAndNonSapRelatedElements(taskElement, "transactions", "sapExecutable");
                var hasNonSapRelated = TaskHasSapAndNonSapRelatedElements(taskElement, "systems", "logicalComponentGroup");

                if (!hasSapRelated.Item1 && !hasNonSapRelated.Item1 && (hasSapRelated.Item2 || hasNonSapRelated.Item2))
                {
                    taskElement.SetAttributeValue<string>("BestPracticeId", CultureInfo.InvariantCulture.LCID, dummySolManIds.DummyNonSAPSolmanId);
                    return dummySolManIds.DummyNonSAPSolmanId;
                }
                else
                {
                    taskElement.SetAttributeValue<string>("BestPracticeId", CultureInfo.InvariantCulture.LCID, dummySolManIds.DummySAPSolmanId);
                    return dummySolManIds.DummySAPSolmanId;
                }
            }
        }

        /// <summary>
        /// Only the first entry of "nonLocalBestPracticeTasks" is used; it is refetched in detail
        /// to read its "id" attribute. Without the relation or entries, it returns string.Empty,
        /// which the caller treats as "no best practice".
        /// </summary>
        private string GetRelatedBestPracticeTaskSolManId(Element<ElementContentProperties> taskElement, ExternalSystemDataSolMan systemData)
        {
            string bestPracticeTaskSolmanId = string.Empty;

            if (taskElement.Related.TryGetValue("nonLocalBestPracticeTasks", out List<Element> related))
            {
                Element bestPracticeTaskElement = related.FirstOrDefault();
                if (bestPracticeTaskElement != null)
                {
                    var relatedBestPracticeTask = _symbioService.GetElement(bestPracticeTaskElement.Id.ToString(), "bestPracticeTasks", "Detail",
                                systemData.SymbioApiUrl, systemData.SymbioToken, null);

                    bestPracticeTaskSolmanId = relatedBestPracticeTask.GetAttributeValue<string>("id");
                }
            }

            return bestPracticeTaskSolmanId;
        }

        /// <summary>
        /// Finds every element that lists the predecessor's ShapeId among its own predecessors.
        /// This is a full scan per call, so walking n elements costs about n² comparisons.
        /// </summary>
        private List<Element<ElementContentProperties>> GetSuccessors(ElementCollection<Element<ElementContentProperties>> diagramElements, Element<ElementContentProperties> predecessor)
        {
            Log.Verbose("GetSuccessors: Started getting successors for the element.");

            Guid shapeId = predecessor.Properties.ShapeId;

            var successors = new List<Element<ElementContentProperties>>();

            foreach (var element in diagramElements.Elements)
            {
                if (element.Properties.Predecessors.Any(x => x.Properties.ShapeId.Equals(shapeId)))
                    successors.Add(element);
            }

            Log.Verbose($"GetSuccessors: Finished getting successors for the element.");

            return successors;
        }

        /// <summary>
        /// True only when the stored value parses as a boolean true (bool.TryParse ignores case, so
        /// "True" and "true" both work). A missing or unparsable value means false.
        /// </summary>
        private bool GetSyncSubProcessReferenceFlag(ExternalSystemDataSolMan systemData)
        {
            var syncSubProcessReferences = _configStore.GetAsync($"syncReferences_{systemData.SymbioTenantId}").Result;

            return bool.TryParse(syncSubProcessReferences, out bool sync) && sync;
        }

        /// <summary>
        /// Picks the id used as an edge endpoint. Sub-processes prefer CreationId and fall back to
        /// ShapeId, while every other element type always uses ShapeId.
        /// </summary>
        private Guid? ReturnElementId(Element<ElementContentProperties> element)
        {
            if (element.Type.Equals("subProcess"))
            {
                return element.CreationId ?? element.Properties.ShapeId;
            }
            else
            {
                return element.Properties.ShapeId;
            }
        }

        /// <summary>
        /// For a condition, it returns the condition's name and replaces the caller's element with
        /// the condition's predecessor, so the successors attach to the element before the
        /// condition. For example, with A → condition "Yes" → B, B is connected to A with label
        /// "Yes". For a non-condition element, it returns an empty label and leaves element
        /// unchanged.
        /// </summary>
        private string SetConditionElement(ref Element<ElementContentProperties> element, Element<ElementContentProperties> predecessorElement, bool elementIsCondition)
        {
            string condition = string.Empty;

            if (elementIsCondition)
            {
                condition = element.GetAttributeValue<string>("name", 1033);
                element = predecessorElement;
            }

            return condition;
        }

        /// <summary>
        /// Recursive depth-first step. predecessorElement is the element an incoming edge starts
        /// from, and parentElement stays the diagram's own element at every depth so the check for
        /// nested sub-processes always looks at the same children.
        /// </summary>
        private void SynchronizeDiagramElement(JsonStructure jsonStructure, Diagram diagram, Element<ElementContentProperties> element, Element<ElementContentProperties> predecessorElement, Element rootElement, Element parentElement, ExternalSystemDataSolMan systemData,
                                               ElementCollection<Element<ElementContentProperties>> diagramElements, string conditionName, DummySolManIds dummySolManIds)
        {
            Log.Verbose($"{nameof(SynchronizeDiagramElement)}: Started synchronization of the diagram element( ElementId = '{element.Id}', Type = '{element.Type}' ).");

            try
            {
                bool elementIsCondition = element.Type.Equals("condition");

                // Conditions get no entity; they only pass their label to the next edges.
                if (!elementIsCondition)
                {
                    AddElementAndConnectWithPredecessor(jsonStructure, diagram, element, predecessorElement, rootElement, systemData, conditionName);
                }

                var successors = GetSuccessors(diagramElements, element);
                
                // Leaf elements stop here. This also means a condition without successors
                // contributes nothing to the diagram.
                if (successors == null || successors.Count == 0)
                    return;

                // After this line, element may be the condition's predecessor, or null if the
                // condition was a start element; the recursion and the else-branch below then use
                // that element as the predecessor.
                conditionName = SetConditionElement(ref element, predecessorElement, elementIsCondition);

                foreach (var successor in successors)
                {
                    // Looks the successor up again in the collection by ShapeId and takes the
                    // first match.
                    var successorElement = diagramElements.Elements.First(x => x.Properties.ShapeId.Equals(successor.Properties.ShapeId));

                    // The id is computed the same way as for stored entities (a stored
                    // customSolmanid first, else a generated one) so that it can be compared with
                    // entities already in the diagram.
                    var successorId = successorElement.GetAttributeValue<string>("customSolmanid");

                    if (string.IsNullOrWhiteSpace(successorId))
                        successorId = IdentityManager.GetSolManIds(Convert.ToString(successor.Properties.ShapeId), "ELEMENT", 22);
                    
                    string successorGId = IdentityManager.GetSolManIds(Convert.ToString(successor.Properties.ShapeId), "GUID", 32);
                    // Acts as the visited check that stops the recursion from looping on cycles.
                    // It only matches when the factory stored the entity under this same Id and
                    // GId. Conditions are never stored, so a condition reached twice is walked
                    // again, but its successors are then found here.
                    bool successorElementHasBeenAlreadyInDiagram = diagram.Entities.Any(s => s.Id == successorId && s.GId == successorGId);

                    if (!successorElementHasBeenAlreadyInDiagram)
                    {
                        SynchronizeDiagramElement(jsonStructure, diagram, successorElement, element, rootElement, parentElement, systemData, diagramElements, conditionName, dummySolManIds);

                        // A nested diagram is synced only for a sub-process that is a direct child
                        // of the diagram's element, and only after its entity and incoming edge
                        // exist.
                        if (successorElement.Type.Equals("subProcess") && parentElement.Children.Any(x => x.Id.Equals(successorElement.Id)))
                        {
                            SynchronizeSecondaryDiagram(successorElement, jsonStructure, systemData, rootElement, dummySolManIds);
                        }
                    }
                    else
                    {
                        // Already present: only an extra edge is added, which is how joins and
                        // loops get their second incoming connection. It is skipped when a
                        // condition at the start left element null.
                        if (element != null)
                        {
                            var elementId = ReturnElementId(successor);

                            var predecessorId = ReturnElementId(element);
                            diagram.ConnectWithPredecessor(Convert.ToString(elementId), Convert.ToString(predecessorId), conditionName);
                        }
                    }
                }

                Log.Verbose($"{nameof(SynchronizeDiagramElement)}: Finished synchronization of the diagram element( ElementId = '{element?.Id}', Type = '{element?.Type}' ).");
            }
            catch (Exception ex)
            {
                // Logged at Verbose level, so each recursion level adds one line as the exception
                // travels up; the rethrow keeps the stack trace.
                Log.Verbose($"{nameof(SynchronizeDiagramElement)}: Error synchronizing of the diagram element( ElementId = '{element?.Id}', Type = '{element?.Type}' ). {ex.Message}.");
                throw;
            }
        }

        /// <summary>
        /// Fetches the sub-process's own process facet and syncs it only when it has content. The
        /// shared jsonStructure and the same rootElement are passed on, so the nested nodes use the
        /// root's groups and its Diagram is appended beside the current one.
        /// </summary>
        private void SynchronizeSecondaryDiagram(Element<ElementContentProperties> successorElement, JsonStructure jsonStructure, ExternalSystemDataSolMan systemData, Element rootElement, DummySolManIds dummySolManIds)
        {
            var processElement = GetProcessElement(Convert.ToString(successorElement.Id), systemData);

            if (processElement.Content.Count > 0)
                SynchronizeDiagram(processElement, jsonStructure, systemData, rootElement, dummySolManIds);
        }

        /// <summary>
        /// Returns (any SAP-classified, any non-SAP-classified) for the related list under
        /// relatedType. An element counts as SAP when it is a SolMan application service or its
        /// stereotype equals stereotypeName exactly; any other element counts as non-SAP. A missing
        /// list gives (false, false).
        /// </summary>
        private (bool, bool) TaskHasSapAndNonSapRelatedElements(Element<ElementContentProperties> taskElement, string relatedType, string stereotypeName)
        {
            var hasSapRelated = false;
            var hasNonSapRelated = false;

            if (taskElement.Related.TryGetValue(relatedType, out List<Element> relatedElements))
            {
                foreach (var relatedElement in relatedElements)
                {
                    string stereotype = relatedElement?.Stereotype;
                    if (IsApplicationServiceFromSolman(relatedElement) || (stereotype?.Equals(stereotypeName) ?? false))
                        hasSapRelated = true;
                    else
                        hasNonSapRelated = true;
                }
            }

            return (hasSapRelated, hasNonSapRelated);
        }

        /// <summary>
        /// Returns false for null or empty content, which SynchronizeDiagram treats as "skip
        /// silently". It also returns false when any element is a "globalTask" (a task repository),
        /// which is logged as a warning and skips the whole diagram.
        /// </summary>
        private bool ValidateDiagramElements(Element element, ElementCollection<Element<ElementContentProperties>> diagramElements)
        {
            if (diagramElements == null || diagramElements.Elements == null || diagramElements.Elements.Count == 0)
                return false;

            if(diagramElements.Elements.Any(x => x.Type.Equals("globalTask")))
            {
                Log.Warning($"{nameof(SynchronizeDiagram)}: The diagram with the id: '{element.Id}' has a task repository in the diagram. Because of this the diagram was not synchronized");
                return false;
            }

            return true;
        }
    }
}
