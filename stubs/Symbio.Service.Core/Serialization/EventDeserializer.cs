// Stand-in for the platform SDK (Symbio.Service.Core): only the members src/ calls.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Symbio.Service.Core.Events;

namespace Symbio.Service.Core.Serialization
{
    public static class EventDeserializer
    {
        /// <summary>
        /// Reads an event; its "type" picks the class. Types other than the external system and
        /// token ones are element events.
        /// </summary>
        public static SymbioEvent FromJson(string json)
        {
            var token = JsonConvert.DeserializeObject<JObject>(json, SymbioJson.Settings);
            var serializer = JsonSerializer.Create(SymbioJson.Settings);
            switch ((string)token["type"])
            {
                case SymbioEvent.ExternalSystemLinked:
                case SymbioEvent.ExternalSystemUnlinked:
                    return token.ToObject<ExternalSystemEvent>(serializer);
                case SymbioEvent.ExternalSystemUpdated:
                    return token.ToObject<ExternalSystemUpdatedEvent>(serializer);
                case SymbioEvent.TokenCreated:
                    return token.ToObject<TokenCreatedEvent>(serializer);
                default:
                    return token.ToObject<ElementEvent>(serializer);
            }
        }
    }
}
