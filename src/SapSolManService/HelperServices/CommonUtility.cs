using Serilog;
using SolManConnector.SapSolManBL;
using SolManConnector.SapSolManService.Model.SymbioExportStructure;
using SolManConnector.SymbioServiceBL;
using System;
using System.Web;
using Symbio.Service.Core.Data;
using System.Linq;

namespace SolManConnector.SapSolManService.HelperServices
{
    public static class CommonUtility
    {
        /// <summary>
        /// Adds a SectionNodeAttribute to the SectionNode to determine the node teammember. 
        /// The teammember is resolved from the related owner of the given element.
        /// </summary>
        /// <param name="elementSectionNode">The node to which the element owner will be added to.</param>
        /// <param name="element">The element, which owner will be added.</param>
        /// <param name="systemData">System data</param>
        /// <returns>The updated node</returns>
        public static SectionNode AddResponsibleUser(this SectionNode elementSectionNode, Element element, ExternalSystemDataSolMan systemData, ISymbioRestBL symbioService)
        {
            try
            {
                // Without an owner relation, or if the lookup fails, the node is returned
                // unchanged.
                if (!element.Related.TryGetValue("owner", out var owner))
                    return elementSectionNode;

                var ownerId = owner.FirstOrDefault()?.Id?.ToString();
                if (string.IsNullOrWhiteSpace(ownerId))
                    return elementSectionNode;

                var ownerElement = symbioService.GetElement(ownerId, "users", "Detail", systemData.SymbioApiUrl, systemData.SymbioToken);
                var sapuserid = ownerElement?.GetAttributeValue<string>("customSapuserid");
                if (string.IsNullOrWhiteSpace(sapuserid))
                    return elementSectionNode;

                // Symbio keeps the id without leading zeros, so it is padded back to SolMan's
                // 10-digit form, for example "12345" becomes "0000012345".
                sapuserid = sapuserid.PadLeft(10, '0');
                // Appends the attribute without removing an existing TEAMMEMBERID attribute.
                elementSectionNode.SectionNodeAttributes.Add(new SectionNodeAttribute("TEAMMEMBERID", string.Empty, sapuserid));
            }
            catch (Exception ex)
            {
                Log.Error("{methodName}: Error adding responsible user to structure. Error: {error}.", nameof(AddResponsibleUser), $"{ex.Message}{ex.InnerException?.Message}");
            }
            return elementSectionNode;
        }

        /// <summary>
        /// This method is needed to create a full deep copy of the "Target" element, when importing documents through wizard because
        /// the Target element will be cached and this cached element will be used every time for new new documents.
        /// If the "Target" is referenced then all objects created with this element will be the same. This means, that the documentId, Properties
        /// and all the attributes will be the same.
        /// </summary>
        /// <param name="baseElement">The target element</param>
        /// <returns></returns>
        public static Element AttributeDeepCopy(this Element baseElement)
        {
            var element = new Element
            {
                CreationId = baseElement.CreationId,
                ExpandUri = baseElement.ExpandUri,
                FacetName = baseElement.FacetName,
                Id = baseElement.Id,
                IsRootNode = baseElement.IsRootNode,
                SetReadOnly = baseElement.SetReadOnly,
                State = baseElement.State,
                Stereotype = baseElement.Stereotype,
                Type = baseElement.Type,
                VersionId = baseElement.VersionId
            };

            // Lists and related values are shared with the source, not copied; only the attribute
            // dictionaries are copied per key.
            element.Children.AddRange(baseElement.Children);
            element.Content.AddRange(baseElement.Content);
            element.RootPath.AddRange(baseElement.RootPath);
            element.Versions.AddRange(baseElement.Versions);

            foreach (var item in baseElement.DisplayNames)
                element.DisplayNames.Add(item.Key, item.Value);

            foreach (var item in baseElement.Related)
                element.Related.Add(item.Key, item.Value);

            foreach (var item in baseElement.Attributes)
            {
                element.Attributes.Add(item.Key, new System.Collections.Generic.Dictionary<int, object>());

                foreach (var attr in item.Value)
                    element.Attributes[item.Key].Add(attr.Key, attr.Value);
            }

            return element;
        }

        /// <summary>
        /// Decodes a html encoded string.
        /// </summary>
        /// <param name="content"></param>
        /// <returns>The decoded string</returns>
        public static string ToHtmlDecoded(this string content) => HttpUtility.HtmlDecode(content);
    }
}
