// Stand-in for the platform SDK (Symbio.Service.Core): only the members src/ calls.
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Symbio.Service.Core.Connector
{
    /// <summary>
    /// What a handler answers to an event.
    /// </summary>
    public class OperationResult
    {
        public enum OperationResultType
        {
            Ok,
            Success,
            Skipped,
            Error
        }

        [JsonConverter(typeof(StringEnumConverter))]
        public OperationResultType Type { get; set; }

        public string Message { get; set; }
    }
}
