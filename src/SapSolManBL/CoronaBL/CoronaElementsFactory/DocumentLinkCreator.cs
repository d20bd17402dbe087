/*
 * Adds a SolMan weblink document that points at one element's gotoUrl under another element's
 * Documentation group in the export. The SolMan id of the main element is resolved first, then the
 * group node, the name entry and the SolMan document are created. Returns false when there is no
 * URL; otherwise returns the result of SetNodeStructure.
 */
using Symbio.Service.Core.ConfigStore;
using Symbio.Service.Core.Data;
using SolManConnector.SapSolManService;
using SolManConnector.SapSolManService.HelperServices;
using SolManConnector.SapSolManService.Model.SymbioExportStructure;
using SolManConnector.SapSolManService.SapSolManServiceWrapper;
using System;
using System.Text;

namespace SolManConnector.SapSolManBL.CoronaBL.CoronaElementsFactory {
    public class DocumentLinkCreator : IDocumentLinkCreator {
        public bool CreateDocumentLinkForProcess(Element spElement, Element mpElement, JsonStructure jsonStructure, IConfigStore configstore, ExternalSystemDataSolMan systemData, ISapSolManServiceWrapper sapSolManServiceWrapper) {
            // The English value is tried first, then the value without a language argument.
            var gotoUrl = spElement.GetAttributeValue<string>("gotoUrl", 1033);
            if (string.IsNullOrEmpty(gotoUrl))
            {
                gotoUrl = spElement.GetAttributeValue<string>("gotoUrl");
                if (string.IsNullOrEmpty(gotoUrl))
                {
                    return false;
                }
            }

            var elIdAttr = mpElement.GetAttributeValue<string>("customSolmanid");
            string elementId;
            if (string.IsNullOrWhiteSpace(elIdAttr))
                elementId = IdentityManager.GetSolManIds(Convert.ToString(mpElement.Id), "ELEMENT", 22);
            else
                elementId = elIdAttr;

            var contentGrpId = IdentityManager.GetSolManIds(elementId, "DOCUMENT_GROUP", 22);
            jsonStructure.SetGroupNode(contentGrpId, "Documentation", "DOCUGRP", elementId);

            var elementIdLink = IdentityManager.GetSolManIds(Convert.ToString(spElement.Id), "DOCUMENT_LINK", 22);
            // The "[Symbio_link] " prefix is what DocumentCreator checks so that it does not sync
            // these link documents again.
            StringBuilder sb = new StringBuilder("[Symbio_link] ").Append(spElement.GetAttributeValue<string>("name", 1033) ?? string.Empty);
            var linkTitle = sb.ToString();
            var elementName = new ElementName(elementIdLink, linkTitle, "E");
            jsonStructure.ElementNameHolder.ElementNames.Add(elementName);

            // The document type defaults to "0SAP_40" and the language to "E" when the tenant
            // config is empty.
            var documentTypeId = configstore.GetAsync("symbioLinkDocType_" + systemData.SymbioTenantId).Result;
            if (string.IsNullOrEmpty(documentTypeId))
            {
                documentTypeId = "0SAP_40";
            }
            var solmanLanguage = configstore.GetAsync("solmanLanguage_" + systemData.SymbioTenantId).Result;
            if (string.IsNullOrWhiteSpace(solmanLanguage))
            {
                solmanLanguage = "E";
            }
            // Unlike DocumentCreator, this passes null CSRF token and cookies and checks no stored
            // id, so every call creates a new SolMan document.
            var linkId = sapSolManServiceWrapper.CreateDocument(systemData, null, null, configstore, linkTitle, gotoUrl, documentTypeId, solmanLanguage);

            jsonStructure.AddDocumentNode(elementIdLink, documentTypeId, linkId, linkTitle, null, "KWWEBLINK");
            
            return jsonStructure.SetNodeStructure(elementIdLink, contentGrpId);
        }
    }
}
