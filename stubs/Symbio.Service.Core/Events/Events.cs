// Stand-in for the platform SDK (Symbio.Service.Core): only the members src/ calls.
using System;
using Newtonsoft.Json;
using Symbio.Service.Core.Data;

namespace Symbio.Service.Core.Events
{
    /// <summary>
    /// An event of the platform in the cloud event style:
    /// { "type": ..., "source": the platform URL, "sourceId": the tenant id, "id": ..., "data": ... }.
    /// </summary>
    public abstract class SymbioEvent
    {
        public const string ExternalSystemLinked = "externalSystemLinked";
        public const string ExternalSystemUnlinked = "externalSystemUnlinked";
        public const string ExternalSystemUpdated = "externalSystemUpdated";
        public const string TokenCreated = "tokenCreated";

        /// <summary>
        /// The event's type: one of the constants above, or for an element event its name such as
        /// "eventManual".
        /// </summary>
        [JsonProperty("type")]
        public string EventType { get; set; }

        /// <summary>
        /// The URL of the platform's REST API that sent the event.
        /// </summary>
        public string Source { get; set; }

        /// <summary>
        /// The tenant the event comes from.
        /// </summary>
        public Guid? SourceId { get; set; }
    }

    /// <summary>
    /// Something happened to elements: deleted, a manual action, a workflow state change.
    /// </summary>
    public class ElementEvent : SymbioEvent
    {
        public ElementCollection Data { get; set; }
    }

    /// <summary>
    /// An external system was linked to or unlinked from a tenant's storage.
    /// </summary>
    public class ExternalSystemEvent : SymbioEvent
    {
        public ExternalSystemEventData Data { get; set; }
    }

    public class ExternalSystemEventData
    {
        public Storage Storage { get; set; }

        /// <summary>
        /// The external system element with its settings as attributes.
        /// </summary>
        public Element ExternalSystem { get; set; }
    }

    /// <summary>
    /// The settings of an external system changed; Data is the external system element.
    /// </summary>
    public class ExternalSystemUpdatedEvent : SymbioEvent
    {
        public Element Data { get; set; }
    }

    /// <summary>
    /// A token was created for the connector in a tenant's storage.
    /// </summary>
    public class TokenCreatedEvent : SymbioEvent
    {
        public TokenCreatedEventData Data { get; set; }
    }

    public class TokenCreatedEventData
    {
        public Storage Storage { get; set; }

        /// <summary>
        /// The token-proxy element; its "id" attribute is the token.
        /// </summary>
        public Element AuthorizationToken { get; set; }
    }

    /// <summary>
    /// A tenant's storage; its id is the tenant id.
    /// </summary>
    public class Storage
    {
        public Guid? Id { get; set; }
    }
}
