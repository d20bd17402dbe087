/*
 * Links a process task in Symbio to its SAP Solution Manager executables and prunes those no
 * longer attached. AddCoronaElementToJsonStructure reads the task and one related executable from
 * the Symbio REST service and maps the executable's Symbio type to a Solution Manager type code.
 * It then adds a group node, a name, a section node and a node link to the shared JsonStructure,
 * and writes the task back. RemoveSymbioDeletedItemsFromSolman re-reads the task and hands the
 * stored complex attribute and the current transactions list to ComplexCustomAttributeService. The
 * result is saved as a minimal update. Both public methods log and rethrow any exception.
 */
using Newtonsoft.Json;
using Serilog;
using SolManConnector.Models;
using SolManConnector.SapSolManService.HelperServices;
using SolManConnector.SapSolManService.Model.SymbioExportStructure;
using SolManConnector.SymbioServiceBL;
using SolManConnector.Utility;
using Symbio.Service.Core.Data;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SolManConnector.SapSolManBL.CoronaBL.CoronaElementsFactory
{
    public class ApplicationServiceCreator : ICoronaCreator
    {
        private readonly ComplexCustomAttributeService _complexCustomAttributeService;
        private readonly ISymbioRestBL _symbioService;

        public ApplicationServiceCreator(ISymbioRestBL symbioService, ComplexCustomAttributeService complexCustomAttributeService)
        {
            _symbioService = symbioService;
            _complexCustomAttributeService = complexCustomAttributeService;
        }
        /// <summary>
        /// Adds one executable under its base task; coronaParent is not read here. If validation or
        /// type translation fails, the method returns before changing jsonStructure or Symbio.
        /// </summary>
        public void AddCoronaElementToJsonStructure(JsonStructure jsonStructure, Element coronaParent, Element coronaElement, ExternalSystemDataSolMan systemData, string baseElementId)
        {
            Log.Verbose("{method}: Started attaching corona element. ElementId = '{cid}'.", nameof(AddCoronaElementToJsonStructure), coronaElement.Id);
            try
            {
                // Two separate reads: the base element from the "Processes" area and the
                // executable from the "it" area, both at "Detail" level.
                var baseElement = _symbioService.GetElement(baseElementId, "Processes", "Detail", systemData.SymbioApiUrl, systemData.SymbioToken);
                var executableElement = _symbioService.GetElement(coronaElement.Id.ToString(), "it", "Detail", systemData.SymbioApiUrl, systemData.SymbioToken);
                var executableType = executableElement.GetAttributeValue<string>("customExecutabletype");
                // A non-task base element, a corona element that CommonSymbioUtility does not
                // accept, or a blank executable type ends the call quietly.
                if (!ExecutableValidForSolutionManager(baseElement, coronaElement, executableType)) return;
                var (groupNodeId, coronaElementId) = GetIdsForExecutable(baseElement, executableElement);
                // 1033 is the en-US LCID, so the Solution Manager name is the English name.
                var executableName = executableElement.GetAttributeValue<string>("name", 1033);
                var executableTranslatedType = GetExecutableType(executableType);
                // An unmapped type has already logged a warning in GetExecutableType and yields an
                // empty string, so nothing is added for that executable.
                if (string.IsNullOrEmpty(executableTranslatedType)) return;
                // The returned id becomes the key of the executable's name, section node and node
                // link below, and is filed under the "customSolmanexecutablenodesids" attribute,
                // the same name GetNameOfComplexCustomAttribute returns.
                var solmanExecutableStructId = _complexCustomAttributeService.SymbioToSolManAttachNewValue(baseElement, coronaElement, "customSolmanexecutablenodesids", executableTranslatedType);
                var baseElementSolmanId = IdentityManager.GetSolManIds(baseElementId, IdentificationType.ELEMENT, 22);
                // The group node hangs under the task's own Solution Manager id and gets the fixed
                // name "Executable" and type "EXECGRP".
                jsonStructure.SetGroupNode(groupNodeId, "Executable", "EXECGRP", baseElementSolmanId);
                ElementName elementName = new ElementName(solmanExecutableStructId, executableName, "E");
                jsonStructure.ElementNameHolder.ElementNames.Add(elementName);
                // The section node links the executable's struct id to its translated type and to
                // the "id" attribute read from the executable.
                jsonStructure.SectionNodes.Add(new SectionNode(solmanExecutableStructId, executableTranslatedType, "", coronaElementId));
                // Places the executable node under the group node set up above.
                jsonStructure.SetNodeStructure(solmanExecutableStructId, groupNodeId);
                // Writes back baseElement as it stands after SymbioToSolManAttachNewValue; Wait
                // blocks until the save ends, and its failure reaches the catch below.
                _symbioService.CreateOrUpdateElementAsync(new ElementCollection() { Elements = new List<Element>() { baseElement } },
                                                        systemData.SymbioApiUrl, systemData.SymbioToken, "Processes",
                                                        "Detail", systemData.MandatoryLanguages, "AddCoronaElementToJsonStructure").Wait();
                Log.Verbose("{method}: Finished attaching corona element. ElementId = '{id}'.", nameof(AddCoronaElementToJsonStructure), coronaElement.Id);
            }
            catch (Exception e)
            {
                Log.Error("{method}: Error: {msg}. ElementId: {cid}.", nameof(AddCoronaElementToJsonStructure), e.Message, coronaElement.Id);
                throw;
            }
        }
        /// <summary>
        /// Called by CoronaService to tell RemoveSymbioDeletedItemsFromSolman which attribute to
        /// prune.
        /// </summary>
        public string GetNameOfComplexCustomAttribute()
        {
            return "customSolmanexecutablenodesids";
        }

        public void RemoveSymbioDeletedItemsFromSolman(Element baseElement, JsonStructure jsonStructure, ExternalSystemDataSolMan systemData, string customAttributeName)
        {
            try
            {
                // Only task elements are handled; null arguments or any other type end the call
                // with nothing saved.
                if (baseElement == null || jsonStructure == null || systemData == null || !baseElement.Type.Equals("task")) return;
                // Re-reads the task so the transactions list and attribute reflect current Symbio
                // data, not the caller's copy.
                baseElement = _symbioService.GetElement(Convert.ToString(baseElement.Id),
                                                        "Processes", "Detail", systemData.SymbioApiUrl,
                                                        systemData.SymbioToken);
                List<Element> attachedTransactions = null;
                // A missing Related map, a missing "transactions" key or a null list all become an
                // empty list, so the service never gets null.
                if (!(baseElement?.Related?.TryGetValue("transactions", out attachedTransactions) == true) ||
                    attachedTransactions == null) attachedTransactions = new List<Element>();
                var complexAttribute = GetComplexAttribute(baseElement, systemData, customAttributeName);
                // With no stored attribute there is nothing to prune and nothing is saved.
                if (!string.IsNullOrWhiteSpace(complexAttribute))
                {
                    var newComplexAttribute =  _complexCustomAttributeService.SymbioToSolManUpdateElementAndMarkForDeletion(baseElement, jsonStructure, attachedTransactions, complexAttribute);
                    SaveNewComplexAttribute(baseElement, systemData, newComplexAttribute, customAttributeName);
                }
            }
            catch (Exception e)
            {
                Log.Error("{method}: Error trying to remove deleted items from the complex attribute. Base element ID: {baseElementId} Base Element Type: {baseElementType}. Error: {error}. Inner exception: {innerMsg}",
                          nameof(RemoveSymbioDeletedItemsFromSolman), baseElement.Id, baseElement.Type, e.Message, e.InnerException?.Message);
                throw;
            }
        }

        private bool ExecutableValidForSolutionManager(Element element, Element coronaElement, string executableType)
        {
            // Checks run in order and the first failure returns false; Equals is case-sensitive,
            // so only lowercase "task" passes.
            if (!element.Type.Equals("task")) return false;
            if (!CommonSymbioUtility.IsApplicationServiceFromSolman(coronaElement)) return false;
            if (string.IsNullOrWhiteSpace(executableType)) return false;
            return true;
        }

        private string GetComplexAttribute(Element baseElement, ExternalSystemDataSolMan systemData, string customAttributeName)
        {
            // Reads the attribute from the passed element first and fetches again only when it is
            // blank.
            var complexAttribute = baseElement.GetAttributeValue<string>(customAttributeName);
            if (string.IsNullOrWhiteSpace(complexAttribute))
            {
                // A task is re-fetched by its CreationId, any other type by its Id; a null result
                // gives a null attribute.
                string getElementIdQuery = baseElement.Type == "task"
                    ? Convert.ToString(baseElement.CreationId)
                    : Convert.ToString(baseElement.Id);
                baseElement = _symbioService.GetElement(getElementIdQuery, "Processes", "Detail", systemData.SymbioApiUrl, systemData.SymbioToken);
            }
            complexAttribute = baseElement?.GetAttributeValue<string>(customAttributeName);
            return complexAttribute;
        }

        private string GetExecutableType(string executableSymbioType)
        {
            // Exact, case-sensitive match: "Fiori Application" yields "REF_EXECFIORILOGCOMP",
            // while "fiori application", null or any other text falls to default.
            switch (executableSymbioType)
            {
                case "Transaction": return "REF_EXECTRANLOGCOMP";
                case "BSP Application": return "REF_EXECBSPAPPLOGCOMP";
                case "CRM People-Centric UI": return "REF_CRM_BSP_FRAMELOGCOMP";
                case "CRM WebClient Application": return "REF_CRM_WEBCLIENTLOGCOMP";
                case "Custom URL": return "REF_EXECCUSTLOGCOMP";
                case "Fiori Application": return "REF_EXECFIORILOGCOMP";
                case "Java Web Dynpro": return "REF_WDY_JAVA_SOLMANLOGCOMP";
                case "Program": return "REF_EXECPROGLOGCOMP";
                case "Success Factors Application": return "REF_EXECSFLOGCOMPID";
                case "URL": return "REF_WEBLINKLOGCOMP";
                case "Web Dynpro ABAP Appl. Config": return "REF_EXECWDYAPPCONFLOGCOMP";
                case "Web Dynpro ABAP Application": return "REF_EXECWDYAPPLOGCOMP";
                default:
                    Log.Warning("{method}: Error, no solman type of executable for symbio type {type} found!", nameof(GetExecutableType), executableSymbioType);
                    return string.Empty;
            }
        }

        private (string groupNodeId, string coronaElementId) GetIdsForExecutable(Element element, Element coronaElement)
        {
            // The corona id is the executable's "id" attribute, while the group node id is
            // computed from the base element's Id alone, not from the executable.
            var coronaElementId = coronaElement.GetAttributeValue<string>("id");
            var groupNodeId = IdentityManager.GetSolManIds(Convert.ToString(element.Id), IdentificationType.APPLICATIONSERVICE_GROUP, 22);
            return (groupNodeId, coronaElementId);

        }

        /// <summary>
        /// Sends only the identifying fields and the single attribute, stored under the invariant
        /// culture LCID, rather than the whole fetched element.
        /// </summary>
        private void SaveNewComplexAttribute(Element baseElement, ExternalSystemDataSolMan systemData, string newComplexAttributeValue, string customAttributeName)
        {
            var elementToUpdate = new Element
            {
                Id = baseElement.Id,
                Type = baseElement.Type,
                CreationId = baseElement.CreationId,
                VersionId = baseElement.VersionId
            };
            elementToUpdate.SetAttributeValue<string>(customAttributeName, CultureInfo.InvariantCulture.LCID, newComplexAttributeValue);
            _symbioService.CreateOrUpdateElementAsync(new ElementCollection() { Elements = new List<Element>() { elementToUpdate } },
                                                        systemData.SymbioApiUrl, systemData.SymbioToken, "Processes",
                                                        "Detail", systemData.MandatoryLanguages, nameof(SaveNewComplexAttribute)).Wait();
        }
    }
}
