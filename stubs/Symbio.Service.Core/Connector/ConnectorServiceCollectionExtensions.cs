// Stand-in for the platform SDK (Symbio.Service.Core): only the members src/ calls.
using Microsoft.Extensions.DependencyInjection;

namespace Symbio.Service.Core.Connector
{
    public static class ConnectorServiceCollectionExtensions
    {
        /// <summary>
        /// Registers the five event handlers and the controller that takes the platform's events
        /// at POST /events.
        /// </summary>
        public static IServiceCollection AddConnectorService<TLinked, TUnlinked, TUpdated, TTokenCreated, TElement>(this IServiceCollection services, IMvcBuilder mvcBuilder)
            where TLinked : class, ILinkedEventHandler
            where TUnlinked : class, IUnlinkedEventHandler
            where TUpdated : class, IUpdatedEventHandler
            where TTokenCreated : class, ITokenCreatedEventHandler
            where TElement : class, IElementEventHandler
        {
            services.AddTransient<ILinkedEventHandler, TLinked>();
            services.AddTransient<IUnlinkedEventHandler, TUnlinked>();
            services.AddTransient<IUpdatedEventHandler, TUpdated>();
            services.AddTransient<ITokenCreatedEventHandler, TTokenCreated>();
            services.AddTransient<IElementEventHandler, TElement>();
            mvcBuilder.AddApplicationPart(typeof(EventsController).Assembly);
            return services;
        }
    }
}
