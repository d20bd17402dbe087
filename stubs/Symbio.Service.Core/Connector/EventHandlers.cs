// Stand-in for the platform SDK (Symbio.Service.Core): only the members src/ calls.
using System.Collections.Generic;
using Microsoft.Extensions.Primitives;
using Symbio.Service.Core.Events;

namespace Symbio.Service.Core.Connector
{
    /// <summary>
    /// Each handler gets its event and the headers of the request that brought it.
    /// </summary>
    public interface ILinkedEventHandler
    {
        OperationResult HandleEvent(ExternalSystemEvent linkedEvent, IDictionary<string, StringValues> headers);
    }

    public interface IUnlinkedEventHandler
    {
        OperationResult HandleEvent(ExternalSystemEvent unlinkedEvent, IDictionary<string, StringValues> headers);
    }

    public interface IUpdatedEventHandler
    {
        OperationResult HandleEvent(ExternalSystemUpdatedEvent updatedEvent, IDictionary<string, StringValues> headers);
    }

    public interface ITokenCreatedEventHandler
    {
        OperationResult HandleEvent(TokenCreatedEvent tokenCreatedEvent, IDictionary<string, StringValues> headers);
    }

    public interface IElementEventHandler
    {
        OperationResult HandleEvent(ElementEvent elementEvent, IDictionary<string, StringValues> headers);
    }
}
