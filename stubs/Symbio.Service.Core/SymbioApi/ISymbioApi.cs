// Stand-in for the platform SDK (Symbio.Service.Core): only the members src/ calls.
using System.Threading.Tasks;
using Refit;
using Symbio.Service.Core.Data;

namespace Symbio.Service.Core.SymbioApi
{
    /// <summary>
    /// The platform's REST API for elements. A facet is an element area such as "Processes" or
    /// "Roles"; a view ("Detail" with related elements, "tree" with children) says what an answer
    /// carries. Ids are element ids or version ids.
    /// </summary>
    public interface ISymbioApi
    {
        [Get("/api/info")]
        Task<InfoModel> GetInfoAsync();

        [Get("/api/facets/{facet}/{view}/elements")]
        Task<ElementCollection> GetElementsAsync(string facet, string view, [Query] ElementsQueryArgs args);

        [Get("/api/facets/{facet}/{view}/elements/{id}")]
        Task<ElementCollection> GetElementAsync(string facet, string view, string id);

        [Get("/api/facets/{facet}/{view}/elements/{id}")]
        Task<ElementCollection> GetElementAsync(string facet, string view, string id, [Query] ElementsQueryArgs args);

        [Get("/api/facets/{facet}/{view}/elements/{id}/children")]
        Task<ElementCollection> GetChildrenAsync(string facet, string view, string id);

        /// <summary>
        /// Creates the elements without an id, updates the others; answers them as stored.
        /// </summary>
        [Post("/api/facets/{facet}/{view}/elements")]
        Task<ElementCollection> CreateOrUpdateAsync(string facet, string view, [Body] ElementCollection elements);

        [Get("/api/facets/{facet}/{view}/elements/{id}/content")]
        Task<ElementCollection<Element<ElementContentProperties>>> GetContentAsync(string facet, string view, string id);

        /// <summary>
        /// Replaces the content (diagram shapes) of the element.
        /// </summary>
        [Put("/api/facets/{facet}/elements/{id}/content")]
        Task<ResponseContentShapeInfoCollection> CreateOrUpdateContentAsync(string facet, string id, [Body] ContentModelCollection content);

        /// <summary>
        /// Answers the new version, in process.
        /// </summary>
        [Post("/api/elements/{id}/versions")]
        Task<ElementCollection> CreateVersionAsync(string id);

        [Get("/api/elements/{id}/transitions")]
        Task<ModelCollection<TransitionModel>> GetTransitionsAsync(string id);

        /// <summary>
        /// Answers the element in its new state.
        /// </summary>
        [Post("/api/elements/{id}/transitions/{transitionId}")]
        Task<ElementCollection> ExecuteTransitionAsync(string id, string transitionId);

        [Post("/api/elements/{id}/transitions/{transitionId}")]
        Task<ElementCollection> ExecuteTransitionAsync(string id, string transitionId, [Query] ElementsQueryArgs args);
    }

    /// <summary>
    /// The platform's REST API for stereotypes.
    /// </summary>
    public interface IStereotypesApiV1
    {
        [Get("/api/v1/stereotypes")]
        Task<ModelCollection<StereotypeModel>> GetStereotypesAsync();

        /// <summary>
        /// Creates a stereotype without an id, updates one with an id; answers it as stored.
        /// </summary>
        [Post("/api/v1/stereotypes")]
        Task<StereotypeModel> CreateOrUpdateStereotypeAsync([Body] StereotypeModel stereotype);
    }
}
