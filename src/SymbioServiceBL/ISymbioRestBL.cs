/*
 * Declares the SYMBIO REST operations for reading elements, children, content, root paths,
 * stereotypes, languages and attributes, and for creating or updating elements, content,
 * stereotypes and versions. ChangeElementStateAsync and GetSymbioTokenProxy take the external
 * system data. All the other methods take an API url and token.
 */
using SolManConnector.SapSolManBL;
using Symbio.Service.Core.Data;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace SolManConnector.SymbioServiceBL
{
    public interface ISymbioRestBL
    {
        Task<bool> ChangeElementStateAsync(string elementTargetState, Element symbioElement, ExternalSystemDataSolMan systemData);

        Task<ElementCollection> CreateNewVersionAsync(string id, string apiUrl, string apiToken)
;
        Task<ResponseContentShapeInfoCollection> CreateOrUpdateContentAsync(string facet, string id, ContentModelCollection contentModelCollection, string apiUrl, string apiToken);

        /// <summary>
        /// callerName is marked CallerMemberName, so when it is omitted C# fills it with the
        /// calling member's name. mandatoryLanguageIds has the same List&lt;int&gt; type that
        /// GetMandatoryLanguagesId returns.
        /// </summary>
        Task<ElementCollection> CreateOrUpdateElementAsync(
            ElementCollection elements,
            string apiUrl,
            string apiToken,
            string facet,
            string view,
            List<int> mandatoryLanguageIds,
            [CallerMemberName] string callerName = "");

        /// <summary>
        /// The retry parameter defaults to 5. This is the only create-or-update method that does
        /// not return a task.
        /// </summary>
        StereotypeModel CreateOrUpdateStereotype(
            StereotypeModel stereotypeElement,
            string apiUrl,
            string apiToken,
            int retry = 5);

        ModelCollection<StereotypeModel> GetAllStereotypesFromSymbio(string apiUrl, string apiToken);

        ElementCollection GetChildren(string elementId, string apiUrl, string apiToken);

        ElementCollection<Element<ElementContentProperties>> GetContent(string elementId, string apiUrl, string apiToken);

        Element GetDocumentElement(string elementId, string apiUrl, string apiToken);

        Element GetDocumentElementWithSolmanId(string solmanId, string apiUrl, string apiToken);

        /// <summary>
        /// args here, and select and filter in GetElements, default to null, so callers may omit
        /// them.
        /// </summary>
        Element GetElement(string elementId, string facet, string facetview, string apiUrl, string apiToken, ElementsQueryArgs args = null);

        ElementCollection<Element<ElementContentProperties>> GetElementContent(string elementId, string facet, string facetview, string apiUrl, string apiToken);
        
        ElementCollection GetElements(string symbioApiUrl, string symbioToken, string facet, string facetView, string[] select = null, string filter = null);

        /// <summary>
        /// Besides the id list, it passes back the default culture through the out parameter, so
        /// callers must declare an int to receive it.
        /// </summary>
        List<int> GetMandatoryLanguagesId(string apiUrl, string apiToken, out int defaultCulture);

        Element GetProcessFacetElement(string elementId, string apiUrl, string apiToken);

        Element GetRoleElement(string elementId, string apiUrl, string apiToken);

        ElementCollection GetRootPath(string elementId, string apiUrl, string apiToken, string facet, string view);
        string GetSingleElementAttribute(string attributeName, int lcid, string elementId, string facet, string view, string apiUrl, string apiToken);

        Element GetSymbioTokenProxy(ExternalSystemDataSolMan systemData);
    }
}
