// Stand-in for the platform SDK (Symbio.Service.Core): only the members src/ calls.
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Symbio.Service.Core.Events;
using Symbio.Service.Core.Serialization;

namespace Symbio.Service.Core.Connector
{
    /// <summary>
    /// Takes the platform's events and hands each to the handler for its type. Answers the
    /// handler's result as JSON, with status 500 for an error result.
    /// </summary>
    [ApiController]
    public class EventsController : ControllerBase
    {
        [HttpPost("/events")]
        public async Task<IActionResult> PostEvent()
        {
            string body;
            using (var reader = new StreamReader(Request.Body))
            {
                body = await reader.ReadToEndAsync();
            }

            var symbioEvent = EventDeserializer.FromJson(body);
            var services = HttpContext.RequestServices;
            var headers = Request.Headers;
            OperationResult result;
            switch (symbioEvent)
            {
                case ExternalSystemEvent linked when linked.EventType == SymbioEvent.ExternalSystemLinked:
                    result = services.GetRequiredService<ILinkedEventHandler>().HandleEvent(linked, headers);
                    break;
                case ExternalSystemEvent unlinked:
                    result = services.GetRequiredService<IUnlinkedEventHandler>().HandleEvent(unlinked, headers);
                    break;
                case ExternalSystemUpdatedEvent updated:
                    result = services.GetRequiredService<IUpdatedEventHandler>().HandleEvent(updated, headers);
                    break;
                case TokenCreatedEvent tokenCreated:
                    result = services.GetRequiredService<ITokenCreatedEventHandler>().HandleEvent(tokenCreated, headers);
                    break;
                default:
                    result = services.GetRequiredService<IElementEventHandler>().HandleEvent((ElementEvent)symbioEvent, headers);
                    break;
            }

            return new ContentResult
            {
                Content = JsonConvert.SerializeObject(result, SymbioJson.Settings),
                ContentType = "application/json",
                StatusCode = result.Type == OperationResult.OperationResultType.Error ? 500 : 200
            };
        }
    }
}
