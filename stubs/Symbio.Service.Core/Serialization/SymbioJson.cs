// Stand-in for the platform SDK (Symbio.Service.Core): only the members src/ calls.
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Symbio.Service.Core.Serialization
{
    /// <summary>
    /// The JSON form of the platform's REST API and events: camel case names (attribute names and
    /// other dictionary keys as they are), no nulls, dates left as text.
    /// </summary>
    public static class SymbioJson
    {
        public static JsonSerializerSettings Settings { get; } = new JsonSerializerSettings
        {
            ContractResolver = new DefaultContractResolver { NamingStrategy = new CamelCaseNamingStrategy() },
            NullValueHandling = NullValueHandling.Ignore,
            DateParseHandling = DateParseHandling.None
        };
    }
}
