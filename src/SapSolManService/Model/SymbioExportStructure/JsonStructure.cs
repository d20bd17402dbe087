using SolManConnector.SapSolManBL;
using SolManConnector.SapSolManService.HelperServices;
using SolManConnector.SymbioServiceBL;
using SolManConnector.Utility;
using Symbio.Service.Core.Data;
using System.Collections.Generic;
using System.Linq;

namespace SolManConnector.SapSolManService.Model.SymbioExportStructure
{
    /// <summary>
    /// The typed form of a branch's content: element names, nodes, the parent to children
    /// structure (keyed by parent id) and the graphic.
    /// </summary>
    public class JsonStructure
    {
        public JsonStructure()
        {
            this.ElementNameHolder = new ElementNameHolder();
            this.SectionNodes = new HashSet<SectionNode>();
            this.SectionStructures = new Dictionary<string, HashSet<string>>();
            this.Graphic = new global::SolManConnector.SapSolManService.Model.SymbioExportStructure.Graphic.Graphic();
        }

        public ElementNameHolder ElementNameHolder { get; set; }

        public HashSet<SectionNode> SectionNodes { get; set; }

        public Dictionary<string, HashSet<string>> SectionStructures { get; set; }

        public global::SolManConnector.SapSolManService.Model.SymbioExportStructure.Graphic.Graphic Graphic { get; set; }

        /// <summary>
        /// Hangs the child under the parent. Returns false when either id is empty.
        /// </summary>
        public bool SetNodeStructure(string childId, string parentId)
        {
            if (string.IsNullOrEmpty(childId) || string.IsNullOrEmpty(parentId))
                return false;

            if (!this.SectionStructures.TryGetValue(parentId, out var children))
            {
                children = new HashSet<string>();
                this.SectionStructures.Add(parentId, children);
            }

            children.Add(childId);
            return true;
        }

        public bool ParentChildRelationExists(string parentId, string childId)
        {
            return parentId != null && this.SectionStructures.TryGetValue(parentId, out var children) && children.Contains(childId);
        }

        /// <summary>
        /// Adds a group node with its name, once, and hangs it under the parent.
        /// </summary>
        public void SetGroupNode(string groupId, string groupName, string groupType, string parentId)
        {
            if (!this.SectionNodes.Any(x => x.SectionNodeId == groupId))
            {
                this.ElementNameHolder.SetElementName(groupId, groupName);
                this.SectionNodes.Add(new SectionNode(groupId, groupType));
            }

            this.SetNodeStructure(groupId, parentId);
        }

        /// <summary>
        /// Finds the group holding the node and the node holding that group, e.g. for a diagram
        /// its DIAGRAMGRP and the process above it. Either is null when there is none.
        /// </summary>
        public void GetParentNode(string nodeId, out SectionNode groupNode, out SectionNode parentNode)
        {
            groupNode = this.GetParent(nodeId);
            parentNode = groupNode == null ? null : this.GetParent(groupNode.SectionNodeId);
        }

        /// <summary>
        /// The children of those given ids that are groups of the given type, e.g. the executable
        /// references in the EXECGRP of a process step.
        /// </summary>
        public HashSet<string> GetRelatedGroupChildrenIds(IEnumerable<string> childrenIds, string groupType)
        {
            var relatedIds = new HashSet<string>();
            foreach (var childId in childrenIds)
            {
                var group = this.SectionNodes.FirstOrDefault(x => x.SectionNodeId == childId);
                if (group?.SectionNodeObjectType != groupType)
                    continue;

                if (this.SectionStructures.TryGetValue(childId, out var groupChildren))
                    relatedIds.UnionWith(groupChildren);
            }

            return relatedIds;
        }

        /// <summary>
        /// Adds a structure node of the given type for the element, named after it, with its name,
        /// description and assignment type, and returns it.
        /// </summary>
        public SectionNode AddSectionNode(Element element, string objectType)
        {
            var id = element.GetAttributeValue<string>("customSolmanid");
            if (string.IsNullOrWhiteSpace(id))
                id = IdentityManager.GetSolManIds(System.Convert.ToString(element.Id), IdentityManagerConstants.ELEMENT, 22);

            var node = new SectionNode(id, objectType);
            node.SectionNodeAttributes.Add(new SectionNodeAttribute("DESCRIPTION", "E", element.GetAttributeValue<string>("name", 1033)));
            var description = element.GetAttributeValue<string>("description", 1033);
            if (!string.IsNullOrWhiteSpace(description))
                node.SectionNodeAttributes.Add(new SectionNodeAttribute("MEMO", "E", XmlHelperService.RemoveXmlAttributesAndComments(description)));
            node.SectionNodeAttributes.Add(new SectionNodeAttribute("TCASSIGNMENTTYPE", string.Empty, "A"));

            this.SectionNodes.Add(node);
            return node;
        }

        /// <summary>
        /// Adds the diagram node of a sub process under the diagram group. Its id and type come from
        /// customSolmanid and customSolmandiagramtype; without them the id is derived from the
        /// element and the type is COLLABDIA.
        /// </summary>
        public void AddProcessDiagramSectionNode(Element element, string diagramGroupId, ExternalSystemDataSolMan systemData, ISymbioRestBL symbioService)
        {
            var diagramId = element.GetAttributeValue<string>("customSolmanid");
            if (string.IsNullOrWhiteSpace(diagramId))
                diagramId = IdentityManager.GetSolManIds(System.Convert.ToString(element.Id), IdentityManagerConstants.PROCESS_DIAGRAM, 22);
            var diagramType = element.GetAttributeValue<string>("customSolmandiagramtype");
            if (string.IsNullOrWhiteSpace(diagramType))
                diagramType = "COLLABDIA";

            if (!this.SectionNodes.Any(x => x.SectionNodeId == diagramId))
            {
                this.ElementNameHolder.SetElementName(diagramId, element);
                var node = new SectionNode(diagramId, diagramType);
                node.SectionNodeAttributes.Add(new SectionNodeAttribute("DESCRIPTION", "E", element.GetAttributeValue<string>("name", 1033)));
                var description = element.GetAttributeValue<string>("description", 1033);
                if (!string.IsNullOrWhiteSpace(description))
                    node.SectionNodeAttributes.Add(new SectionNodeAttribute("MEMO", "E", XmlHelperService.RemoveXmlAttributesAndComments(description)));
                node.AddResponsibleUser(element, systemData, symbioService);
                this.SectionNodes.Add(node);
            }

            this.SetNodeStructure(diagramId, diagramGroupId);
        }

        /// <summary>
        /// Adds the process step reference node of a task under the process steps group. It points
        /// to the process step original and carries the task type. Its id is the one the task's
        /// ACTIVITY entity gets.
        /// </summary>
        public void AddProcessStepReferenceNode(Element task, string processStepGroupId, string processStepOriginalId)
        {
            var id = task.GetAttributeValue<string>("customSolmanid");
            if (string.IsNullOrWhiteSpace(id))
                id = IdentityManager.GetSolManIds(System.Convert.ToString(task.CreationId), IdentityManagerConstants.ELEMENT, 22);

            if (!this.SectionNodes.Any(x => x.SectionNodeId == id))
            {
                this.ElementNameHolder.SetElementName(id, task);
                var node = new SectionNode(id, "REF_PROCSTEP", string.Empty, processStepOriginalId);
                node.SectionNodeAttributes.Add(new SectionNodeAttribute("DESCRIPTION", "E", task.GetAttributeValue<string>("name", 1033)));
                var taskType = GetDiagramTaskType(task.GetAttributeValue<string>("funcType"));
                if (taskType != null)
                    node.SectionNodeAttributes.Add(new SectionNodeAttribute("DIATASKTYPE", string.Empty, taskType));
                this.SectionNodes.Add(node);
            }

            this.SetNodeStructure(id, processStepGroupId);
        }

        /// <summary>
        /// Adds a document node (KWOBJ, KWWEBLINK) pointing to the SolMan document.
        /// </summary>
        public void AddDocumentNode(string nodeId, string documentTypeId, string documentId, string documentName, string documentDescription, string nodeType)
        {
            var node = new SectionNode(nodeId, nodeType);
            node.SectionNodeAttributes.Add(new SectionNodeAttribute("KWOBJID", string.Empty, documentId));
            node.SectionNodeAttributes.Add(new SectionNodeAttribute("_SMD_DOCTYPE", string.Empty, documentTypeId));
            node.SectionNodeAttributes.Add(new SectionNodeAttribute("DESCRIPTION", "E", documentName));
            if (!string.IsNullOrWhiteSpace(documentDescription))
                node.SectionNodeAttributes.Add(new SectionNodeAttribute("_SMD_DESCRIPTION", "E", documentDescription));
            this.SectionNodes.Add(node);
        }

        /// <summary>
        /// Adds a best practice document node holding its title and URL itself.
        /// </summary>
        public void AddDocumentLinkNode(string nodeId, string documentName, string url, string nodeType, string documentTypeId)
        {
            var node = new SectionNode(nodeId, nodeType);
            node.SectionNodeAttributes.Add(new SectionNodeAttribute("DESCRIPTION", "E", documentName));
            node.SectionNodeAttributes.Add(new SectionNodeAttribute("URL", string.Empty, url));
            node.SectionNodeAttributes.Add(new SectionNodeAttribute("_SMD_DOCTYPE", string.Empty, documentTypeId));
            this.SectionNodes.Add(node);
        }

        /// <summary>
        /// Adds a test document or test weblink node.
        /// </summary>
        public void AddTestLinkNode(string nodeId, string documentId, string documentName, string url, string documentDescription, string nodeType, string documentTypeId)
        {
            var node = new SectionNode(nodeId, nodeType);
            node.SectionNodeAttributes.Add(new SectionNodeAttribute("KWOBJID", string.Empty, documentId));
            node.SectionNodeAttributes.Add(new SectionNodeAttribute("DESCRIPTION", "E", documentName));
            node.SectionNodeAttributes.Add(new SectionNodeAttribute("TESTWEBLINK", string.Empty, url));
            node.SectionNodeAttributes.Add(new SectionNodeAttribute("_SMD_DOCTYPE", string.Empty, documentTypeId));
            if (!string.IsNullOrWhiteSpace(documentDescription))
                node.SectionNodeAttributes.Add(new SectionNodeAttribute("_SMD_DESCRIPTION", "E", documentDescription));
            this.SectionNodes.Add(node);
        }

        private SectionNode GetParent(string nodeId)
        {
            var parentId = this.SectionStructures.FirstOrDefault(x => x.Value.Contains(nodeId)).Key;
            return parentId == null ? null : this.SectionNodes.FirstOrDefault(x => x.SectionNodeId == parentId);
        }

        /// <summary>
        /// The SolMan code of a BPMN task type, the reverse of the codes read on import.
        /// </summary>
        private static string GetDiagramTaskType(string funcType)
        {
            switch (funcType)
            {
                case "funcTypeSendTask": return "01";
                case "funcTypeReceiveTask": return "02";
                case "funcTypeServiceTask": return "03";
                case "funcTypeUserTask": return "04";
                case "funcTypeManualTask": return "05";
                case "funcTypeScriptTask": return "06";
                case "funcTypeBusinessRuleTask": return "07";
                default: return null;
            }
        }
    }
}
