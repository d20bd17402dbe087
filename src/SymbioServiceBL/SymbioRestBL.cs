/*
 * Wraps a Symbio REST client for the connector. It reads elements, content, children, root paths,
 * stereotypes and languages, writes elements and content, creates versions, and moves elements
 * between states through transitions. Most public methods build a client per call from the given
 * URL and token through SymbioApiService, wait synchronously on the asynchronous request, log
 * through Serilog and rethrow any error; ChangeElementStateAsync instead reports failure as false.
 * Many requests are retried, by private helpers or inline loops, with a one-second sleep between
 * attempts. Writes are cut into batches of PAGESIZE elements, a parent with more children is
 * written once per slice of children, and large reads are paged with the same size.
 */
using Refit;
using Serilog;
using Symbio.Service.Core.Data;
using Symbio.Service.Core.SymbioApi;
using SolManConnector.SapSolManBL.Exceptions;
using SolManConnector.SapSolManService.HelperServices;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace SolManConnector.SymbioServiceBL
{
    /// <summary>
    /// Holds no state besides an optional injected client, so each call is independent apart from
    /// the token proxy cached on the caller's system data by GetSymbioTokenProxy.
    /// </summary>
    public class SymbioRestBL : ISymbioRestBL
    {
        /// <summary>
        /// Serves three roles: the write batch size, the slice size for children of one parent, and
        /// the page size for reads in GetElements. Changing it changes all three together.
        /// </summary>
        public const int PAGESIZE = 20;
        /// <summary>
        /// Read only by ChangeElementStateAsync, which prefers it over a client built from the
        /// system data; it stays null when the parameterless constructor is used.
        /// </summary>
        private readonly ISymbioApi _symbioApi = null;

        /// <summary>
        /// Leaves the injected client null, so every method builds its client from URL and token
        /// arguments.
        /// </summary>
        public SymbioRestBL()
        {

        }

        /// <summary>
        /// Lets ChangeElementStateAsync run against a given client instead of one built from
        /// systemData.SymbioApiUrl and SymbioToken; the other methods ignore it.
        /// </summary>
        public SymbioRestBL(ISymbioApi symbioApi)
        {
            _symbioApi = symbioApi;
        }

        /// <summary>
        /// Chooses a transition for the wanted target state, runs it with retries and accepts the
        /// change only when the single returned element reports that state in "state1". Every
        /// failure, including thrown errors, ends in false, so callers cannot tell a missing
        /// transition from a network error except through the log.
        /// </summary>
        public async Task<bool> ChangeElementStateAsync(string elementTargetState, Element symbioElement, SolManConnector.SapSolManBL.ExternalSystemDataSolMan systemData)
        {
            Log.Verbose("{method}: Started changing element state. Element: {@element}.", "ChangeElementStateAsync", symbioElement);
            try
            {
                // Checked inside the try so that even these guards yield false rather than an
                // exception.
                if (symbioElement == null || systemData == null || string.IsNullOrWhiteSpace(elementTargetState)) return false;
                // The injected client wins; otherwise a client is built from the system data's URL
                // and token on each call.
                var api = _symbioApi ?? SymbioApiService.GetSymbioApi(systemData.SymbioApiUrl, systemData.SymbioToken);
                var transitionId = string.Empty;
                // The transitions are looked up and run on the version id when there is one,
                // otherwise on the element id.
                var id = !symbioElement.VersionId.HasValue ? symbioElement.Id.ToString() : symbioElement.VersionId.ToString();
                // "released" takes a fixed transition only when the element has no "state1"
                // attribute or it reads "inProcess"; a released target from any other state falls
                // through to the lookup below. Main processes use their own transition name, so a
                // "mainProcess" in "inProcess" gets "MainProcessInProcessToReleasedExternal".
                if (elementTargetState == "released" && (!symbioElement.Attributes.ContainsKey("state1") || symbioElement.GetAttributeValue<string>("state1") == "inProcess"))
                {
                    transitionId = "InProcessToReleasedExternal";
                    if (symbioElement.Type == "mainProcess") transitionId = "MainProcessInProcessToReleasedExternal";
                }
                else if (elementTargetState == "expired")
                {
                    // "expired" always uses this transition name, without checking the element's
                    // current state.
                    transitionId = "ReleasedToExpiredExternal";
                }
                else
                {
                    //get transitions for specific element
                    var transitions = await api.GetTransitionsAsync(id);

                    // try to find suitable transition id
                    var transition = transitions.Values.Find(t => elementTargetState.Equals(t.TargetState, StringComparison.OrdinalIgnoreCase) && t.TransitionId.Contains("external", StringComparison.InvariantCultureIgnoreCase));
                    // The first search prefers a transition whose id contains "external" in any
                    // casing; this fallback accepts any transition reaching the target state,
                    // matched case-insensitively, taking the first in the returned order.
                    if (transition == null) transition = transitions.Values.Find(t => elementTargetState.Equals(t.TargetState, StringComparison.OrdinalIgnoreCase));
                    //if the target state is not available, return false
                    if (transition == null)
                    {
                        Log.Warning("{method}:There is no transition to change the state to the target state.", "ChangeElementStateAsync");
                        return false;
                    }

                    // Reached only when a transition was found, so the id below is never empty on
                    // this path.
                    transitionId = transition.TransitionId;
                }

                ElementCollection elementResult;

                // Sub-processes send query args with warnings ignored; other types use the
                // overload without args.
                if (symbioElement.Type == "subProcess")
                {
                    var args = ElementsQueryArgs.Create();
                    args.SetIgnoreWarnings();
                    // Waits on the task with .Result inside the async method, so a failure arrives
                    // wrapped in an AggregateException and lands in the general catch below.
                    elementResult = ExecuteTransitionWithRetryAsync(api, id, transitionId, args).Result;
                }
                else
                {
                    elementResult = ExecuteTransitionWithRetryAsync(api, id, transitionId).Result;
                }

                // To confirm that the state was really set
                if (elementResult.Count != 1 || elementResult.Elements == null || elementResult.Elements.Count != 1)
                {
                    Log.Warning("{method}:The element state could not be changed. TargetState: {elementTargetState}, Element: {@element}.", "ChangeElementStateAsync", elementTargetState, symbioElement);
                    return false;
                }

                // Reads "state1" for the invariant culture's LCID (127), whereas the check at the
                // top read it without an LCID.
                var elementState = elementResult.Elements.FirstOrDefault()?.GetAttributeValue<string>("state1", CultureInfo.InvariantCulture.LCID);
                // The comparison is ordinal and case-sensitive, unlike the case-insensitive
                // transition search: a target of "Released" against a returned "released" gives
                // false.
                if (!string.IsNullOrEmpty(elementState) && elementState.Equals(elementTargetState))
                {
                    Log.Verbose("{method}: Finished changing element state. TargetState: {elementTargetState}, Element: {@symbioElement}.", "ChangeElementStateAsync", elementTargetState, symbioElement);
                    return true;
                }

                Log.Warning("{method}:The element state could not be changed. TargetState: {elementTargetState}, ElementId: {@symbioElement}. Returned element has the incorrect state!", "ChangeElementStateAsync", elementTargetState, symbioElement);
                return false;
            }
            catch (Exception ex)
            {
                // Logs the outer and inner messages run together, then reports false instead of
                // rethrowing.
                Log.Error("{method}: Error changing element state. TargetState: {elementTargetState}, Element: {@symbioElement}, Message: {msgs}.", "ChangeElementStateAsync", elementTargetState, symbioElement, ex.Message + ex.InnerException?.Message);
                return false;
            }
        }

        /// <summary>
        /// Makes one request with no retry; a blank id returns the pre-built empty collection
        /// without contacting the API.
        /// </summary>
        public async Task<ElementCollection> CreateNewVersionAsync(string id, string apiUrl, string apiToken)
        {
            Log.Verbose("{method}: Started creating new version via symbio REST API. Element Id: {id}.", "CreateNewVersionAsync", id);

            // Gives callers a non-null collection with an empty list when the id is blank.
            ElementCollection result = new ElementCollection() { Elements = new List<Element>() };

            try
            {
                if (string.IsNullOrWhiteSpace(id)) return result;
                var api = SymbioApiService.GetSymbioApi(apiUrl, apiToken);
                result = await api.CreateVersionAsync(id);

                Log.Verbose("{method}: Finished creating new version via symbio REST API. Element Id: {id}.", "CreateNewVersionAsync", id);

                return result;
            }
            catch (ApiException e)
            {
                // Refit's ApiException carries the response body in Content, which is logged
                // separately from the message.
                Log.Error("{method}: Error creating new version via Symbio REST API. Message: {message}.", "CreateNewVersionAsync", e.Message);
                Log.Error("{method}: Error creating new version via Symbio REST API. Content: {content}.", "CreateNewVersionAsync", e.Content);
                Log.Error("{method}: Error creating new version via Symbio REST API. Inner exception: {innerMessage}.", "CreateNewVersionAsync", e.InnerException?.Message);
                Log.Error("{method}: Error creating new version via Symbio REST API. ID: {id}.", "CreateNewVersionAsync", id);
                // Both catch blocks rethrow, so unlike ChangeElementStateAsync the caller sees
                // every failure.
                throw;
            }
            catch (Exception ex)
            {
                Log.Error("{method}: Error creating new version via Symbio REST API. Message: {msg}.", "CreateNewVersionAsync", ex.Message);
                Log.Error("{method}: Error creating new version via Symbio REST API. Inner exception: {ex.InnerException?.Message}.", "CreateNewVersionAsync", ex.InnerException?.Message);
                throw;
            }
        }

        /// <summary>
        /// Hands the write to the retry helper, which makes up to six attempts by default; any
        /// final failure is logged and rethrown.
        /// </summary>
        public async Task<ResponseContentShapeInfoCollection> CreateOrUpdateContentAsync(string facet, string id, ContentModelCollection contentModelCollection, string apiUrl, string apiToken)
        {
            Log.Verbose("{method}: Started creating element via symbio REST API", "CreateOrUpdateContentAsync");
            try
            {
                var api = SymbioApiService.GetSymbioApi(apiUrl, apiToken);

                // Awaiting the task returned by Task.Run unwraps the helper's exception, so the
                // catch sees the original exception rather than an aggregate.
                var createResult = await Task.Run(() => CreateOrUpdateContentWithRetryAsync(api, facet, id, contentModelCollection));

                Log.Verbose("{method}: Finished.", "CreateOrUpdateContentAsync");

                return createResult;
            }
            catch (Exception ex)
            {
                Log.Error("{method}: Error creating element via Symbio REST API. Message: {message}", "CreateOrUpdateContentAsync", ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Returns an empty collection without contacting the API when there is nothing to write.
        /// callerName is filled by the compiler-supplied caller member name and is used only in the
        /// error logs.
        /// </summary>
        public async Task<ElementCollection> CreateOrUpdateElementAsync(ElementCollection elementCollection, string apiUrl, string apiToken, string facet, string view, List<int> mandatoryLanguageIds, [CallerMemberName] string callerName = "")
        {
            Log.Verbose("{method}: Started creating element via symbio REST API. Facet: {facet}, View: {view}.", "CreateOrUpdateElementAsync", facet, view);
            try
            {
                // This empty collection is also passed down as the accumulator that the
                // many-children path adds to.
                var result = new ElementCollection() { Elements = new List<Element>() };
                if (elementCollection == null || elementCollection.Elements == null || elementCollection.Elements.Count == 0) return result;
                var api = SymbioApiService.GetSymbioApi(apiUrl, apiToken);
                // The split into batches and slices happens in CreateOrUpdateElementsSafeAsync;
                // this method adds only the empty-input check and error logging.
                result = await CreateOrUpdateElementsSafeAsync(elementCollection, facet, view, result, api, mandatoryLanguageIds);
                Log.Verbose("{method}: Finished creating element via symbio REST API. Facet: {facet}, View: {view}.", "CreateOrUpdateElementAsync", facet, view);
                return result;
            }
            catch (ApiException e)
            {
                Log.Error("{method}: Error creating element via Symbio REST API. Message: {msg}.", "CreateOrUpdateElementAsync", e.Message);
                Log.Error("{method}: Error creating element via Symbio REST API. Content: {content}.", "CreateOrUpdateElementAsync", e.Content);
                Log.Error("{method}: Error creating element via Symbio REST API. Inner exception: {inner}.", "CreateOrUpdateElementAsync", e.InnerException?.Message);
                // Only the first element's type and id are logged, even when the failure came from
                // a later batch.
                Log.Error("{method}: Error creating element via Symbio REST API. Type: {type}.", "CreateOrUpdateElementAsync", elementCollection?.Elements?.FirstOrDefault()?.Type);
                Log.Error("{method}: Error creating element via Symbio REST API. ID: {id}.", "CreateOrUpdateElementAsync", elementCollection?.Elements?.FirstOrDefault()?.Id);
                Log.Error("{method}: Calling method: {callerName}.", "CreateOrUpdateElementAsync", callerName);
                throw;
            }
            catch (Exception e)
            {
                Log.Error("{method}: Error creating element via Symbio REST API. Message: {msg}.", "CreateOrUpdateElementAsync", e.Message);
                Log.Error("{method}: Error creating element via Symbio REST API. Inner exception: {message}.", "CreateOrUpdateElementAsync", e.InnerException?.Message);
                Log.Error("{method}: Calling method: {callerName}.", "CreateOrUpdateElementAsync", callerName);
                throw;
            }
        }

        /// <summary>
        /// Makes up to retry attempts in total (five by default), sleeping one second between them,
        /// and rethrows the last failure. With retry below 1 the loop never runs and the
        /// BusinessLogicException after it is thrown instead.
        /// </summary>
        public StereotypeModel CreateOrUpdateStereotype(StereotypeModel stereotypeElement, string apiUrl, string apiToken, int retry = 5)
        {
            Log.Verbose("{method}: Started creating or updating stereotype.", "CreateOrUpdateStereotype");

            var api = SymbioApiService.GetSymbioApi<IStereotypesApiV1>(apiUrl, apiToken);

            for (int i = 1; i <= retry; i++)
            {
                try
                {
                    // Logged before the request is made, so it appears even for attempts that then
                    // fail.
                    Log.Verbose("{method}: Finished creating or updating stereotype. {@element}", "CreateOrUpdateStereotype", stereotypeElement);
                    // .Result wraps request failures in an AggregateException, which the catch
                    // accepts like any other exception.
                    return api.CreateOrUpdateStereotypeAsync(stereotypeElement).Result;
                }
                catch (Exception e)
                {
                    if (i == retry)
                    {
                        throw;
                    }
                    Log.Warning("{method}: Error creating or updating stereotype. Error: {e.Message + e.InnerException?.Message} Retry: {i} {@element}. ", "CreateOrUpdateStereotype", e.Message + e.InnerException?.Message, i, stereotypeElement);
                    // Blocks the calling thread for one second before the next attempt.
                    Thread.Sleep(1000);
                }
            }
            throw new BusinessLogicException($"{nameof(CreateOrUpdateStereotype)}: The value of parameter RETRY = {retry} is not correct. Please set it to a non negative value.");
        }

        /// <summary>
        /// Makes exactly five attempts, counted 0 to 4, and rethrows the failure of the fifth.
        /// </summary>
        public ModelCollection<StereotypeModel> GetAllStereotypesFromSymbio(string apiUrl, string apiToken)
        {
            Log.Verbose("{method}: Started getting stereotypes from Symbio.", nameof(GetElementsWithRetryAsync));

            var api = SymbioApiService.GetSymbioApi<IStereotypesApiV1>(apiUrl, apiToken);

            // The attempt count is fixed here rather than taken from a parameter as in
            // CreateOrUpdateStereotype.
            for (int i = 0; i < 5; i++)
            {
                try
                {
                    Log.Verbose("{method}: Finished getting stereotypes from Symbio.", nameof(GetElementsWithRetryAsync));
                    return api.GetStereotypesAsync().Result;
                }
                catch (Exception e)
                {
                    if (i == 4)
                    {
                        throw;
                    }
                    Log.Warning("{method}: Error getting stereotypes from Symbio. Message: {msgs}. Retry: {retry}", nameof(GetElementsWithRetryAsync), e.Message + e.InnerException?.Message, i + 1);
                    Thread.Sleep(1000);
                }
            }
            throw new BusinessLogicException($"{nameof(GetAllStereotypesFromSymbio)}: Unexpected error occurred while trying get stereotype elements.");
        }

        /// <summary>
        /// Reads the children from the "Processes" facet in the "tree" view with a single request
        /// and no retry.
        /// </summary>
        public ElementCollection GetChildren(string elementId, string apiUrl, string apiToken)
        {
            Log.Verbose("{method}: Started for ElementId: {elementId}", nameof(GetChildren), elementId);

            try
            {
                var api = SymbioApiService.GetSymbioApi(apiUrl, apiToken);

                // .Result wraps any request failure in an AggregateException, so the logged
                // message is that of the aggregate.
                var elements = Task.Run(() => api.GetChildrenAsync("Processes", "tree", elementId)).Result;
                Log.Verbose("{method}: Finished.", nameof(GetChildren));
                return elements;
            }
            catch (Exception e)
            {
                Log.Error("{method}: Error getting the children for element( ElementId='{elementId}' ) from Symbio. Message: {message}", nameof(GetChildren), elementId, e.Message);
                throw;
            }
        }

        /// <summary>
        /// Fetches the detail content of a process. Each "task" element is then enriched with data
        /// from a linked best practice task, if it has one, before the collection is returned. The
        /// enrichment changes the elements inside the returned collection in place.
        /// </summary>
        public ElementCollection<Element<ElementContentProperties>> GetContent(string elementId, string apiUrl, string apiToken)
        {
            Log.Verbose("{method}: Started for elementId: {elementId}", nameof(GetContent), elementId);
            try
            {
                var api = SymbioApiService.GetSymbioApi(apiUrl, apiToken);
                var result = Task.Run(() => api.GetContentAsync("Processes", "Detail", elementId)).Result;

                // Skips the per-task requests entirely when the content has no task elements.
                if (result.Elements?.Any(e => e.Type == "task") == true)
                {
                    foreach (var element in result.Elements.Where(e => e.Type == "task"))
                    {
                        // Costs one request per task plus one per linked best practice. .First()
                        // throws when the detail request returns no element, which aborts the
                        // whole call through the catch below.
                        var elementDetail = GetElementWithRetryAsync(api, "Processes", "Detail", Convert.ToString(element.Id)).Result.Elements.First();
                        if (elementDetail?.Related?.Any(x => x.Value.Any(y => y.Type == "bestPracticeTask")) == true)
                        {
                            // Takes the first related group holding a "bestPracticeTask" and,
                            // within it, the first element of that type; further links are
                            // ignored.
                            var bestPracticeId = elementDetail.Related.First(x => x.Value.Any(y => y.Type == "bestPracticeTask")).Value.First(z => z.Type == "bestPracticeTask").Id;
                            var bestPracticeElement = GetElementWithRetryAsync(api, "bestPracticeTasks", "Detail", Convert.ToString(bestPracticeId)).Result.Elements.First();

                            // The Symbio id and the best practice's own "id" attribute are stored
                            // under the invariant LCID, while name and description are copied only
                            // for LCID 1033.
                            element.SetAttributeValue("BestPracticeSymbioId", CultureInfo.InvariantCulture.LCID, Convert.ToString(bestPracticeElement.Id));
                            element.SetAttributeValue("BestPracticeId", CultureInfo.InvariantCulture.LCID, bestPracticeElement.GetAttributeValue<string>("id", CultureInfo.InvariantCulture.LCID));
                            element.SetAttributeValue("BestPracticeName", 1033, bestPracticeElement.GetAttributeValue<string>("name", 1033));
                            element.SetAttributeValue("BestPracticeDescription", 1033, bestPracticeElement.GetAttributeValue<string>("description", 1033));
                            Log.Information("{method}: Symbio element ('{@element}'), converted to Best Practice Task in SolMan.", nameof(GetContent), element);
                        }
                    }
                }
                Log.Verbose("{method}: Finished.", nameof(GetContent));

                return result;
            }
            catch (Exception e)
            {
                Log.Error("{method}: Error getting the content for element( ElementId='{elementId}' ) from Symbio. Message: {message}", nameof(GetContent), elementId, e.Message);
                throw;
            }
        }

        /// <summary>
        /// Reads one element from the "knowledge" facet, Detail view; .First() throws when the
        /// response holds no element, and that error is logged and rethrown.
        /// </summary>
        public Element GetDocumentElement(string elementId, string apiUrl, string apiToken)
        {
            Log.Verbose("{method}: Started for elementId={elementId}", nameof(GetDocumentElement), elementId);
            try
            {
                var api = SymbioApiService.GetSymbioApi(apiUrl, apiToken);
                var elements = Task.Run(() => GetElementWithRetryAsync(api, "knowledge", "Detail", elementId)).Result;
                var documentElement = elements.Elements.First();
                Log.Verbose("{method}: Finished. {@documentElement}", nameof(GetDocumentElement), documentElement);

                return documentElement;
            }
            catch (Exception e)
            {
                Log.Error("{method}: Error getting the document element( ElementId='{elementId}' ) from Symbio. Message: {ex.Message}", nameof(GetDocumentElement), elementId, e.Message);
                throw;
            }
        }

        /// <summary>
        /// Looks up a knowledge element by a filter on its "id" attribute rather than by Symbio
        /// element id. The value is placed between single quotes in the filter text as given, and
        /// .First() throws when nothing matches.
        /// </summary>
        public Element GetDocumentElementWithSolmanId(string solmanId, string apiUrl, string apiToken)
        {
            Log.Verbose("{method}: Started for document with SolmanId: {elementId}", nameof(GetDocumentElement), solmanId);
            try
            {
                var api = SymbioApiService.GetSymbioApi(apiUrl, apiToken);
                var query = ElementsQueryArgs.Create().SetFilter("id -eq '" + solmanId + "'");
                // Unlike GetElements this reads a single page of results and keeps only its first
                // element.
                var elements = Task.Run(() => GetElementsWithRetryAsync(api, "knowledge", "Detail", query)).Result;
                var documentElement = elements.Elements.First();
                Log.Verbose("{method}: Finished. {@documentElement}", nameof(GetDocumentElement), documentElement);

                return documentElement;
            }
            catch (Exception e)
            {
                Log.Error("{method}: Error getting the document element( SolmanId='{elementId}' ) from Symbio. Message: {ex.Message}", nameof(GetDocumentElement), solmanId, e.Message);
                throw;
            }
        }

        /// <summary>
        /// Unlike the other single-element getters, this one returns null when the response is
        /// empty instead of throwing.
        /// </summary>
        public Element GetElement(string elementId, string facet, string facetview, string apiUrl, string apiToken, ElementsQueryArgs args = null)
        {
            Log.Verbose("{method}: Started for elementId: {elementId}", nameof(GetElement), elementId);

            try
            {
                var api = SymbioApiService.GetSymbioApi(apiUrl, apiToken);
                // GetElementAsync by default doesn't get the related elements, but sometimes that is required depending on the element(facet view)
                ElementCollection elements;
                // With args, the request can ask the server for more than the default response
                // holds, such as related elements; without them the plain overload is used.
                if (args != null)
                    elements = Task.Run(() => GetElementWithRetryAsync(api, facet, facetview, elementId, args)).Result;
                else
                    elements = Task.Run(() => GetElementWithRetryAsync(api, facet, facetview, elementId)).Result;
                var element = elements.Elements.FirstOrDefault();
                Log.Verbose("{method}: Finished. {@element}", nameof(GetElement), element);
                return element;
            }
            catch (Exception e)
            {
                Log.Error("{method}: Error getting the element( ElementId='{elementId}' ) from Symbio. Message: {message}", nameof(GetElement), elementId, e.Message);
                throw;
            }
        }

        /// <summary>
        /// Reads content for any facet and view through the content retry helper (six attempts by
        /// default), without the best-practice enrichment that GetContent adds.
        /// </summary>
        public ElementCollection<Element<ElementContentProperties>> GetElementContent(string elementId, string facet, string facetview, string apiUrl, string apiToken)
        {
            Log.Verbose("{method}: Started for elementId: {elementId}", nameof(GetElementContent), elementId);
            try
            {
                var api = SymbioApiService.GetSymbioApi(apiUrl, apiToken);

                var result = Task.Run(() => GetElementContentWithRetryAsync(api, facet, facetview, elementId)).Result;

                Log.Verbose("{method}: Finished. {@contentElement}", nameof(GetElementContent), result);

                return result;
            }
            catch (Exception e)
            {
                Log.Error("{method}: Error getting the content for element. ElementId: '{elementId}'. Message: {message}", nameof(GetElementContent), elementId, e.Message);
                throw;
            }
        }

        /// <summary>
        /// Collects every matching element by requesting page after page of PAGESIZE until a page
        /// comes back short or empty. select and filter are applied only when given.
        /// </summary>
        public ElementCollection GetElements(string symbioApiUrl, string symbioToken, string facet, string facetView, string[] select = null, string filter = null)
        {
            Log.Verbose("{method}: Started with getting elements: facet={facet}, view={facetView}", nameof(GetElements), facet, facetView);

            try
            {
                var api = SymbioApiService.GetSymbioApi(symbioApiUrl, symbioToken);

                var args = ElementsQueryArgs.Create();
                // An empty select array is treated like null, so all fields are requested.
                if (select != null && select.Length != 0)
                {
                    args.Select(select);
                }
                if (!string.IsNullOrWhiteSpace(filter)) args.SetFilter(filter);

                // The page helper appends into this collection, so it holds all pages even though
                // the loop only keeps the last page's result.
                ElementCollection elementCollection = new ElementCollection() { Elements = new List<Element>() };
                ElementCollection result;
                int page = 1;
                int pageSize = PAGESIZE;
                // Passed by value, so each page starts with a fresh error count inside the helper.
                int errorCounter = 0;
                do
                {
                    // page is passed by reference and advanced by the helper after each successful
                    // page.
                    result = GetElementsWithSpecifiedPageNumber(facet, facetView, api, args, elementCollection, ref page, pageSize, errorCounter);
                }
                while (result != null && result.Count >= pageSize);
                Log.Verbose("{method}: Finished getting {count} elements.", nameof(GetElements), elementCollection.Count);
                return elementCollection;
            }
            catch (Exception e)
            {
                Log.Error("{method}: Error getting the elements( facet='{facet}' ), facet view={facetView} from Symbio. Message: {message}", nameof(GetElements), facet, facetView, e.Message);
                throw;
            }
        }

        /// <summary>
        /// Returns the mandatory culture ids from the server info and passes its default data
        /// culture out through defaultCulture. That out value is assigned only on success; failures
        /// are rethrown.
        /// </summary>
        public List<int> GetMandatoryLanguagesId(string apiUrl, string apiToken, out int defaultCulture)
        {
            Log.Verbose("{method}: Started with getting mandatory languages", nameof(GetMandatoryLanguagesId));
            try
            {
                var api = SymbioApiService.GetSymbioApi(apiUrl, apiToken);
                // GetAwaiter().GetResult() rethrows the original exception instead of an
                // AggregateException, which is what lets the ApiException catch below match.
                var info = Task.Run(() => api.GetInfoAsync()).GetAwaiter().GetResult();
                Log.Verbose("{method}: Finished getting mandatory languages.", nameof(GetMandatoryLanguagesId));
                defaultCulture = info.DefaultDataCulture;
                return info.MandatoryCultures.ToList();
            }
            catch (ApiException e)
            {
                // A 401 response gets its own log message pointing at the token; every status is
                // still rethrown.
                if (e.StatusCode == HttpStatusCode.Unauthorized)
                {
                    Log.Error("{method}: Request to Symbio Rest API was unauthorized. Check the validity of the Token that SolMan interface is using.", nameof(GetMandatoryLanguagesId));
                }
                else
                {
                    Log.Error("{method}: Error getting mandatory languages from Symbio. Message: {messages}. Content: {e.Content}.", nameof(GetMandatoryLanguagesId), e.Message + e.InnerException?.Message);
                }
                throw;
            }
            catch (Exception e)
            {
                Log.Error("{method}: Error getting mandatory languages from Symbio. Message: {messages}.", nameof(GetMandatoryLanguagesId), e.Message + e.InnerException?.Message);
                throw;
            }
        }

        /// <summary>
        /// Reads the element from the "Processes" facet in the "tree" view with retries; .First()
        /// throws when the response is empty.
        /// </summary>
        public Element GetProcessFacetElement(string elementId, string apiUrl, string apiToken)
        {
            Log.Verbose("{method}: Started for elementId: {elementId}", nameof(GetProcessFacetElement), elementId);
            try
            {
                var api = SymbioApiService.GetSymbioApi(apiUrl, apiToken);
                var elements = Task.Run(() => GetElementWithRetryAsync(api, "Processes", "tree", elementId)).Result;
                var retVal = elements.Elements.First();
                Log.Verbose("{method)}: Finished.", nameof(GetProcessFacetElement));

                return retVal;
            }
            catch (Exception e)
            {
                Log.Error("{method)}: Error getting the process facet element( ElementId='{elementId}' ) from Symbio. Message: {err}", nameof(GetProcessFacetElement), elementId, e.Message + e.InnerException?.Message);
                throw;
            }
        }

        /// <summary>
        /// Reads the element from the "Roles" facet in the Detail view with retries; .First()
        /// throws when the response is empty.
        /// </summary>
        public Element GetRoleElement(string elementId, string apiUrl, string apiToken)
        {
            Log.Verbose("{method}: Started with parameter: elementId: {elementId}", nameof(GetRoleElement), elementId);
            try
            {
                var api = SymbioApiService.GetSymbioApi(apiUrl, apiToken);

                var elements = Task.Run(() => GetElementWithRetryAsync(api, "Roles", "Detail", elementId)).Result;
                var retVal = elements.Elements.First();
                Log.Verbose("{method}: Finished.", nameof(GetRoleElement));
                return retVal;
            }
            catch (Exception e)
            {
                Log.Error("{method}: Error getting the role element( ElementId:{elementId} ) from Symbio. Message: {message}", nameof(GetRoleElement), elementId, e.Message);
                throw;
            }
        }

        /// <summary>
        /// Returns the whole response collection rather than one element, because the root path is
        /// requested as part of it.
        /// </summary>
        public ElementCollection GetRootPath(string elementId, string apiUrl, string apiToken, string facet, string view)
        {
            Log.Verbose("{method} Started. ElementID: {elementId}", nameof(GetRootPath), elementId);
            try
            {
                var api = SymbioApiService.GetSymbioApi(apiUrl, apiToken);
                var args = ElementsQueryArgs.Create();
                // Asks the server to add the element's path up to the root.
                args.IncludeRootPath();
                var elements = Task.Run(() => GetElementWithRetryAsync(api, facet, view, elementId, args)).Result;
                Log.Verbose("{method} finished. {@element}", nameof(GetRootPath), elements);
                return elements;
            }
            catch (Exception e)
            {
                Log.Error("{method}: Error getting the root path for element( ElementId='{elementId}' ) from Symbio. Message: {msg}", nameof(GetRootPath), elementId, e.Message);
                throw;
            }
        }

        /// <summary>
        /// Requests only the named attribute and reads it for the given LCID. The result is null
        /// when the response holds no element; when it does, the value comes from the element's own
        /// GetAttributeValue.
        /// </summary>
        public string GetSingleElementAttribute(string attributeName, int lcid, string elementId, string facet, string view, string apiUrl, string apiToken)
        {
            Log.Verbose("{method} Started. ElementID: {elementId}", nameof(GetSingleElementAttribute), elementId);
            try
            {
                var api = SymbioApiService.GetSymbioApi(apiUrl, apiToken);
                var args = ElementsQueryArgs.Create();
                args.IncludeAttributes();
                // Narrows the response to this one attribute, so other attributes of the returned
                // element are not filled.
                args.Select(new[] { attributeName });
                var elements = Task.Run(() => GetElementWithRetryAsync(api, facet, view, elementId, args)).Result;
                var element = elements?.Elements?.FirstOrDefault();
                Log.Verbose("{method} Ended. ElementID: {elementId}. {@element}", nameof(GetSingleElementAttribute), elementId, element);
                return element?.GetAttributeValue<string>(attributeName, lcid);
            }
            catch (Exception e)
            {
                Log.Error("{method}: Error getting the attribute value for element( ElementId='{elementId}', Attribute='{attributeName}', LCID='{lcid}' ) from Symbio. Message: {essage}", nameof(GetSingleElementAttribute), elementId, attributeName, lcid, e.Message);
                throw;
            }
        }

        /// <summary>
        /// Caches the token proxy on the passed system data, so a lookup is made only while
        /// TokenProxy is null. A null systemData fails inside the try and is logged and rethrown.
        /// </summary>
        public Element GetSymbioTokenProxy(SolManConnector.SapSolManBL.ExternalSystemDataSolMan systemData)
        {
            try
            {
                // The cache check comes before the start log, so cached calls log nothing.
                if (systemData.TokenProxy != null) return systemData.TokenProxy;

                Log.Verbose("{method}: Started getting the token proxy.", "GetSymbioTokenProxy");

                var api = SymbioApiService.GetSymbioApi(systemData.SymbioApiUrl, systemData.SymbioToken);
                // Looks in the "automation" facet for the element whose "id" attribute equals the
                // token, with only "name" selected. Single() throws on zero or several matches.
                // The null-conditional steps give null when the result or its list is missing, and
                // a null stored below means the next call looks it up again.
                var tokenProxy = GetElementsWithRetryAsync(api, "automation", "Detail", ElementsQueryArgs.Create().SetFilter($"id -eq '{systemData.SymbioToken}'").Select(new[] { "name" })).Result?.Elements?.Single();
                systemData.TokenProxy = tokenProxy;

                Log.Verbose("{method}: Finished getting the token proxy. {@tokenProxy}", "GetSymbioTokenProxy", systemData.TokenProxy);
                return tokenProxy;
            }
            catch (Exception e)
            {
                Log.Error("{method}: Error getting the token proxy. Message: {message}.", "GetSymbioTokenProxy", e.Message);
                throw;
            }
        }

        #region Private methods

        /// <summary>
        /// Makes retry + 1 attempts, six with the default of 5, sleeping one second after each
        /// failure and rethrowing the last one. retry 0 still makes one attempt.
        /// </summary>
        private async Task<ResponseContentShapeInfoCollection> CreateOrUpdateContentWithRetryAsync(ISymbioApi api, string facet, string diagramId, ContentModelCollection content, int retry = 5)
        {
            for (int i = 0; i <= retry; i++)
            {
                try
                {
                    return await api.CreateOrUpdateContentAsync(facet, diagramId, content);
                }
                catch (Exception)
                {
                    if (i == retry)
                    {
                        throw;
                    }
                    Log.Warning("{method}: Error executing request. Retry: {i}", nameof(CreateOrUpdateContentWithRetryAsync), i);
                    // Thread.Sleep blocks the thread running this async method instead of yielding
                    // it.
                    Thread.Sleep(1000);
                }
            }
            // Reached only when retry is negative, because otherwise the loop returns or rethrows
            // on its final attempt.
            throw new BusinessLogicException($"{nameof(CreateOrUpdateContentWithRetryAsync)}: The value of parameter RETRY = {retry} is not correct. Please set it to a non negative value.");
        }

        /// <summary>
        /// Writes in batches of PAGESIZE. With more than PAGESIZE elements, a failed batch is
        /// logged and rethrown, so the batches after it are not written.
        /// </summary>
        private async Task<ElementCollection> CreateOrUpdateElementsSafeAsync(ElementCollection elementCollection, string facet, string view, ElementCollection result, ISymbioApi api, List<int> mandatoryLanguageIds)
        {
            // Chooses one of three write paths. More than PAGESIZE elements are written in
            // consecutive batches, each possibly with child splitting. Up to PAGESIZE elements,
            // any of which has more than PAGESIZE children, take the child-splitting path once.
            // Everything else goes out in a single request.
            try
            {
                Log.Verbose("{method}: Started creating elements with SPLITTING. Facet: {facet}, View: {view}, Element count: {count}.", nameof(CreateOrUpdateElementsSafeAsync), facet, view, elementCollection.Count);
                // Example: 45 elements become batches of 20, 20 and 5, each written in order, and
                // each batch's returned elements are appended to result.
                if (elementCollection.Elements.Count > PAGESIZE)
                {
                    foreach (var item in SplitList(elementCollection.Elements, PAGESIZE))
                    {
                        try
                        {
                            // A batch that holds any element with more than PAGESIZE children goes
                            // through the child-splitting path, with a result of its own.
                            if (item.Any(x => x.Children.Count > PAGESIZE))
                            {
                                // The child-splitting path gets a fresh accumulator per batch, and
                                // its elements are then copied into the shared result.
                                var batchResult = await CreateOrUpdateElementWithManyChildrenAsync(new ElementCollection(item), facet, view, api, new ElementCollection(), mandatoryLanguageIds);
                                result.Elements.AddRange(batchResult.Elements);
                            }
                            else
                            {
                                // GetAwaiter().GetResult() unwraps the exception, so the
                                // ApiException test below sees Refit's exception type directly.
                                var batchResult = Task.Run(() => CreateOrUpdateWithRetryAsync(api, facet, view,
                                    new ElementCollection()
                                    {
                                        Elements = item
                                    })).GetAwaiter().GetResult();
                                result.Elements.AddRange(batchResult.Elements);
                            }
                        }
                        catch (Exception e)
                        {
                            Log.Error("{method}: Error creating elements in Symbio. Error Message: {msg}", nameof(CreateOrUpdateElementsSafeAsync), e.Message);
                            // Only a Refit ApiException carries a response body, which is logged
                            // in addition to the message.
                            var apiException = e as ApiException;
                            if (apiException != null)
                            {
                                Log.Error("{method}: Error creating elements in Symbio. Error content: {content}", nameof(CreateOrUpdateElementsSafeAsync), apiException?.Content);
                            }
                            throw;
                        }
                    }
                    Log.Verbose("{method}: Finished creating elements with SPLITTING. Created {count} elements.", nameof(CreateOrUpdateElementsSafeAsync), result.Count);
                    return result;
                }
                else if (elementCollection.Elements.Any(x => x.Children.Count > PAGESIZE))
                {
                    // Here the caller's accumulator is passed through, so the returned collection
                    // is that same object with the new elements added.
                    var manyChildrenResult = await CreateOrUpdateElementWithManyChildrenAsync(elementCollection, facet, view, api, result, mandatoryLanguageIds);
                    Log.Verbose("{method}: Finished creating elements with SPLITTING.", nameof(CreateOrUpdateElementsSafeAsync));
                    return manyChildrenResult;
                }

                // The plain path returns the API's response directly instead of adding it to
                // result.
                var createResult = await Task.Run(() => CreateOrUpdateWithRetryAsync(api, facet, view, elementCollection));

                Log.Verbose("{method}: Finished creating elements with SPLITTING.", nameof(CreateOrUpdateElementsSafeAsync));

                return createResult;
            }
            catch (ApiException e)
            {
                Log.Error("{method}: Error creating elements with SPLITTING. Error: {msg}.", nameof(CreateOrUpdateElementsSafeAsync), e.Message);
                Log.Error("{method}: Error creating elements with SPLITTING. ErrorContent: {msg}.", nameof(CreateOrUpdateElementsSafeAsync), e.Content);
                Log.Error("{method}: Error creating elements with SPLITTING. ErrorInnerExceptio: {msg}.", nameof(CreateOrUpdateElementsSafeAsync), e.InnerException?.Message);
                throw;
            }
            catch (Exception e)
            {
                Log.Error("{method}: Error creating elements with SPLITTING. Error: {msg}.", nameof(CreateOrUpdateElementsSafeAsync), e.Message);
                Log.Error("{method}: Error creating elements with SPLITTING. ErrorInnerExceptio: {msg}.", nameof(CreateOrUpdateElementsSafeAsync), e.InnerException?.Message);
                throw;
            }
        }

        /// <summary>
        /// Writes elements with more than PAGESIZE children slice by slice, then writes all
        /// remaining elements in one request, adding the responses to the given result. Elements
        /// with many children are written first, so the response order can differ from the input
        /// order.
        /// </summary>
        private async Task<ElementCollection> CreateOrUpdateElementWithManyChildrenAsync(ElementCollection elements, string facet, string view, ISymbioApi api, ElementCollection result, List<int> mandatoryLanguageIds)
        {
            Log.Verbose("{method}: Started synchronizing elements with many children.", nameof(CreateOrUpdateElementWithManyChildrenAsync));

            // The two filters use complementary conditions, so every input element lands in
            // exactly one list.
            var listWithChildren = elements.Elements.Where(x => x.Children.Count > PAGESIZE).ToList();
            var listWithoutChildren = elements.Elements.Where(x => x.Children.Count <= PAGESIZE).ToList();

            Log.Verbose("{method}: {count} Number of elements WITH many children.", nameof(CreateOrUpdateElementWithManyChildrenAsync), listWithChildren.Count);
            Log.Verbose("{method}: {count} Number of elements WITHOUT many children.", nameof(CreateOrUpdateElementWithManyChildrenAsync), listWithoutChildren.Count);

            // Create same element which are too big in the children and synchronize them.
            foreach (var item in listWithChildren)
            {
                if (item.Children.Count > PAGESIZE)
                {
                    // Example: 45 children give slices of 20, 20 and 5, and thus three writes of
                    // the same parent.
                    var childrenPages = SplitList(item.Children, PAGESIZE);
                    ElementCollection lastPageResult = null;

                    Log.Verbose("{method}: Started synchronizing element with many children. Children count: {count}.", nameof(CreateOrUpdateElementWithManyChildrenAsync), item.Children.Count);

                    foreach (var childrenPage in childrenPages)
                    {
                        // Each write sends a new parent carrying only Id, Type and FacetName plus
                        // one slice of children, so any other data on the original element is not
                        // sent.
                        var newRoot = new Element
                        {
                            Id = item.Id,
                            Type = item.Type,
                            FacetName = item.FacetName
                        };
                        // The bare parent carries no attributes; for views other than "tree" it is
                        // handed, with the mandatory language ids, to the shared utility before it
                        // is sent.
                        if (view != "tree") CommonSymbioUtility.SetNameForEveryMandatoryLanguage(mandatoryLanguageIds, newRoot);
                        newRoot.Children.AddRange(childrenPage);
                        var pageResult = await Task.Run(() => CreateOrUpdateWithRetryAsync(api, facet, view, new ElementCollection()
                        {
                            Elements = new List<Element>() { newRoot }
                        }));

                        // Each slice's response replaces the previous one, so only the response to
                        // the final slice is kept.
                        lastPageResult = pageResult;
                    }
                    // Adds one element per parent, taken from the response to its last slice,
                    // however many slices were written.
                    if (lastPageResult?.Elements?.FirstOrDefault() != null) result.Elements.Add(lastPageResult.Elements.FirstOrDefault());
                    Log.Verbose("{method}: Finished synchronizing element with many children. Children count: {count}.", nameof(CreateOrUpdateElementWithManyChildrenAsync), item.Children.Count);
                }
            }

            // Synchronize all the others
            Log.Verbose("{method}: Started synchronizing elements without many children. Element count: {count}.", nameof(CreateOrUpdateElementWithManyChildrenAsync), listWithoutChildren.Count);
            // This request is made even when no element without many children remains, in which
            // case an empty list is sent.
            var resElem = await Task.Run(() => CreateOrUpdateWithRetryAsync(api, facet, view, new ElementCollection()
            {
                Elements = listWithoutChildren
            }));
            if (resElem?.Elements != null) result.Elements.AddRange(resElem.Elements);

            Log.Verbose("{method}: Finished synchronizing elements without many children. Element count: {count}.", nameof(CreateOrUpdateElementWithManyChildrenAsync), listWithoutChildren.Count);
            Log.Verbose("{method}: Finished synchronizing elements with many children.", nameof(CreateOrUpdateElementWithManyChildrenAsync));
            return result;
        }

        /// <summary>
        /// Sends one create-or-update request for the whole collection and makes retry + 1
        /// attempts, six by default. A one-second blocking sleep follows each failure, and the last
        /// failure is rethrown.
        /// </summary>
        private async Task<ElementCollection> CreateOrUpdateWithRetryAsync(ISymbioApi api, string facet, string view, ElementCollection elements, int retry = 5)
        {
            for (int i = 0; i <= retry; i++)
            {
                try
                {
                    return await api.CreateOrUpdateAsync(facet, view, elements);
                }
                catch (Exception)
                {
                    if (i == retry)
                    {
                        throw;
                    }
                    Log.Warning("{method}: Error executing request. Retry: {i}", nameof(CreateOrUpdateWithRetryAsync), i);
                    Thread.Sleep(1000);
                }
            }
            // Reached only for a negative retry.
            throw new BusinessLogicException($"{nameof(CreateOrUpdateWithRetryAsync)}: The value of parameter RETRY = {retry} is not correct. Please set it to a non negative value.");
        }

        /// <summary>
        /// Makes retry attempts in total, five by default, not retry + 1. An empty response also
        /// counts as a failed attempt, but it is retried at once without the one-second sleep, and
        /// an empty response on the last attempt is returned as is.
        /// </summary>
        private async Task<ElementCollection> ExecuteTransitionWithRetryAsync(ISymbioApi api, string id, string transition, int retry = 5)
        {
            for (var i = 0; i < retry; i++)
            {
                try
                {
                    var result = await api.ExecuteTransitionAsync(id, transition);
                    // Returns on the first non-empty response, or on the last attempt whatever it
                    // holds.
                    if (result.Count != 0 || i == (retry - 1)) return result;
                }
                catch (Exception)
                {
                    if (i == (retry - 1))
                    {
                        throw;
                    }
                    Log.Warning("{method}: Error executing request. Retry: {i}", nameof(ExecuteTransitionWithRetryAsync), i);
                    Thread.Sleep(1000);
                }
            }
            // Reached only when retry is 0 or less. The empty collection then fails the caller's
            // single-element check.
            return new ElementCollection() { Elements = new List<Element>() };
        }

        /// <summary>
        /// Same attempt and empty-response rules as the overload above, with query args passed to
        /// the transition request.
        /// </summary>
        private async Task<ElementCollection> ExecuteTransitionWithRetryAsync(ISymbioApi api, string id, string transition, ElementsQueryArgs args, int retry = 5)
        {
            for (var i = 0; i < retry; i++)
            {
                try
                {
                    var result = await api.ExecuteTransitionAsync(id, transition, args);
                    if (result.Count != 0 || i == (retry - 1)) return result;
                }
                catch (Exception)
                {
                    if (i == (retry - 1))
                    {
                        throw;
                    }
                    Log.Warning("{method}: Error executing request. Retry: {i}", nameof(ExecuteTransitionWithRetryAsync), i);
                    Thread.Sleep(1000);
                }
            }
            return new ElementCollection() { Elements = new List<Element>() };
        }

        /// <summary>
        /// Makes retry + 1 content requests, six by default, with a one-second blocking sleep after
        /// each failure; the last failure is rethrown.
        /// </summary>
        private async Task<ElementCollection<Element<ElementContentProperties>>> GetElementContentWithRetryAsync(ISymbioApi api, string facet, string view, string id, int retry = 5)
        {
            for (int i = 0; i <= retry; i++)
            {
                try
                {
                    return await api.GetContentAsync(facet, view, id);
                }
                catch (Exception)
                {
                    if (i == retry)
                    {
                        throw;
                    }
                    Log.Warning("{method}: Error executing request. Retry: {i}", nameof(GetElementContentWithRetryAsync), i);
                    Thread.Sleep(1000);
                }
            }
            throw new BusinessLogicException($"{nameof(GetElementContentWithRetryAsync)}: The value of parameter RETRY = {retry} is not correct. Please set it to a non negative value.");
        }

        /// <summary>
        /// Retries the whole query, paging args included, up to retry + 1 times with one-second
        /// sleeps; the last failure is rethrown and a negative retry throws BusinessLogicException.
        /// </summary>
        private async Task<ElementCollection> GetElementsWithRetryAsync(ISymbioApi api, string facet, string view, ElementsQueryArgs args, int retry = 5)
        {
            for (int i = 0; i <= retry; i++)
            {
                try
                {
                    return await api.GetElementsAsync(facet, view, args);
                }
                catch (Exception)
                {
                    if (i == retry)
                    {
                        throw;
                    }
                    Log.Warning("{method}: Error executing request. Retry: {i}", nameof(GetElementsWithRetryAsync), i);
                    Thread.Sleep(1000);
                }
            }
            throw new BusinessLogicException($"{nameof(GetElementsWithRetryAsync)}: The value of parameter RETRY =  {retry}  is not correct. Please set it to a non negative value.");
        }

        /// <summary>
        /// Fetches one page into the shared elementCollection and advances page by reference on
        /// success. It returns null for an empty page so the caller's loop stops. A failed page is
        /// requested again by recursion with the same page number.
        /// </summary>
        private ElementCollection GetElementsWithSpecifiedPageNumber(string facet, string facetView, ISymbioApi api, ElementsQueryArgs args, ElementCollection elementCollection, ref int page, int pageSize, int errorCounter)
        {
            ElementCollection result = null;
            try
            {
                // Sets the page on the caller's args object, so the same object carries the
                // current page from one call to the next.
                args.Page(page, pageSize);
                result = Task.Run(() => GetElementsWithRetryAsync(api, facet, facetView, args)).Result;
                // An empty page adds nothing and leaves page unchanged.
                if (result == null || result.Elements.Count == 0)
                {
                    return null;
                }
                elementCollection.Elements.AddRange(result.Elements);
                if (page == 1) Log.Verbose("{method}: Started with the first page for {facet}, {facetView}", nameof(GetElementsWithSpecifiedPageNumber), facet, facetView);
                page++;
            }
            catch (Exception e)
            {
                // Counts failed passes for this page only. Each pass already runs up to six
                // attempts in GetElementsWithRetryAsync, so a page gets up to 18 attempts before
                // the third failed pass rethrows.
                errorCounter++;
                if (errorCounter >= 3)
                {
                    Log.Error("{method}: There was an error getting elements with paging. {facet}, {facetView}. Error: {msg}. Inner message: {innerMsg}", nameof(GetElementsWithSpecifiedPageNumber), facet, facetView, e.Message, e.InnerException?.Data);
                    throw;
                }
                else
                {
                    Log.Warning("{method}: There was an error getting elements with paging. {facet}, {facetView}", nameof(GetElementsWithSpecifiedPageNumber), facet, facetView);
                    // The recursive pass appends to the same collection and advances the same
                    // page, so its result is returned as this call's result.
                    result = GetElementsWithSpecifiedPageNumber(facet, facetView, api, args, elementCollection, ref page, pageSize, errorCounter);
                }
            }
            return result;
        }

        /// <summary>
        /// Passes query args with the request, makes retry + 1 attempts with a one-second blocking
        /// sleep after each failure, and rethrows the last failure.
        /// </summary>
        private async Task<ElementCollection> GetElementWithRetryAsync(ISymbioApi api, string facet, string view, string id, ElementsQueryArgs args, int retry = 5)
        {
            for (int i = 0; i <= retry; i++)
            {
                try
                {
                    return await api.GetElementAsync(facet, view, id, args);
                }
                catch (Exception)
                {
                    if (i == retry)
                    {
                        throw;
                    }
                    Log.Warning("{method}: Error executing request. Retry: {i}", nameof(GetElementWithRetryAsync), i);
                    Thread.Sleep(1000);
                }
            }
            throw new BusinessLogicException($"{nameof(GetElementWithRetryAsync)}: The value of parameter RETRY = {retry} is not correct. Please set it to a non negative value.");
        }

        /// <summary>
        /// Same retry rules as the overload above, without query args, so the server returns its
        /// default response for the view.
        /// </summary>
        private async Task<ElementCollection> GetElementWithRetryAsync(ISymbioApi api, string facet, string view, string id, int retry = 5)
        {
            for (int i = 0; i <= retry; i++)
            {
                try
                {
                    return await api.GetElementAsync(facet, view, id);
                }
                catch (Exception)
                {
                    if (i == retry)
                    {
                        throw;
                    }
                    Log.Warning("{method}: Error executing request. Retry: {i}", nameof(GetElementWithRetryAsync), i);
                    Thread.Sleep(1000);
                }
            }
            throw new BusinessLogicException($"{nameof(GetElementWithRetryAsync)}: The value of parameter RETRY = {retry} is not correct. Please set it to a non negative value.");
        }

        /// <summary>
        /// Lazily yields consecutive slices of at most nSize items, with a shorter last slice. For
        /// 45 items and size 20 it yields items 0–19, 20–39 and 40–44, and for an empty list
        /// nothing at all. nSize must be positive for the index to advance.
        /// </summary>
        private IEnumerable<List<T>> SplitList<T>(List<T> items, int nSize = PAGESIZE)
        {
            for (var i = 0; i < items.Count; i += nSize)
            {
                // GetRange returns a new list, so the slices can be used as separate child or
                // element lists while the items themselves are the same objects.
                yield return items.GetRange(i, Math.Min(nSize, items.Count - i));
            }
        }

        #endregion
    }
}
