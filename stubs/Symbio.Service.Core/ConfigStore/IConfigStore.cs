// Stand-in for the platform SDK (Symbio.Service.Core): only the members src/ calls.
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Symbio.Service.Core.ConfigStore
{
    /// <summary>
    /// A key/value store for the connector's settings.
    /// </summary>
    public interface IConfigStore
    {
        /// <summary>
        /// Answers null for a key that is not stored.
        /// </summary>
        Task<string> GetAsync(string key);

        Task AddOrUpdateAsync(string key, string value);

        /// <summary>
        /// Answers whether a row was removed.
        /// </summary>
        Task<bool> RemoveAsync(string key);

        Task<bool> ExistsAsync(string key);

        /// <summary>
        /// Answers the keys whose value equals the given one.
        /// </summary>
        Task<IEnumerable<string>> FindByValueAsync(string value);
    }
}
