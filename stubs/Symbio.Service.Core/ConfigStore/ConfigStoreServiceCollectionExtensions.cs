// Stand-in for the platform SDK (Symbio.Service.Core): only the members src/ calls.
using System;
using Microsoft.Extensions.DependencyInjection;

namespace Symbio.Service.Core.ConfigStore
{
    /// <summary>
    /// Says which storage the config store uses.
    /// </summary>
    public class ConfigStoreOptions
    {
        public Func<IConfigStore> StorageFactory { get; set; }
    }

    public static class ConfigStoreServiceCollectionExtensions
    {
        public static IServiceCollection AddConfigStore(this IServiceCollection services, Action<ConfigStoreOptions> configure)
        {
            var options = new ConfigStoreOptions();
            configure(options);
            return services.AddSingleton(_ => options.StorageFactory());
        }
    }
}
