using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Refit;
using SolManConnector.SapSolManBL;
using SolManConnector.SapSolManBL.ConsolidationBL;
using SolManConnector.SapSolManBL.ConsolidationBL.RelatedElementConsolidationBL;
using SolManConnector.SapSolManBL.CoronaBL.CoronaElementsFactory;
using SolManConnector.SapSolManBL.Exceptions;
using SolManConnector.SapSolManBL.Facade.DiagramElementsFactory;
using SolManConnector.SapSolManBL.Facade.DiagramElementsFactory.Shape;
using SolManConnector.SapSolManBL.RemovalBL;
using SolManConnector.SapSolManService;
using SolManConnector.SapSolManService.HelperServices;
using SolManConnector.SapSolManService.Model.SymbioExportStructure;
using SolManConnector.SapSolManService.Model.SymbioExportStructure.Graphic;
using SolManConnector.SapSolManService.SapSerialization;
using SolManConnector.SapSolManService.SapSolManServiceWrapper;
using SolManConnector.SymbioServiceBL;
using Symbio.Service.Core.ConfigStore;
using Symbio.Service.Core.Data;
using Xunit;

namespace SolManConnector.Tests
{
    /// <summary>
    /// A sub process to SolMan: the page, the element events, and the rules they rest on.
    /// </summary>
    [Collection("service")]
    public class SubProcessSyncTests
    {
        private readonly ServiceFixture _fixture;

        public SubProcessSyncTests(ServiceFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public async Task SubProcessPage_WritesTheSubProcessWithItsRootPath_ASecondSyncSendsTheSameIds()
        {
            var tenant = await _fixture.LinkedTenantAsync();
            var (folder, main, sub) = await CreateSubProcessAsync();
            var page = $"/tenant/{tenant}/subProcess/{sub}";

            // The main process's page refuses; only a sub process can be chosen there.
            Assert.Contains("You can only choose the sub process element", await _fixture.Service.GetStringAsync($"/tenant/{tenant}/subProcess/{main}"));
            Assert.Contains("Synchronize the sub process", await _fixture.Service.GetStringAsync(page));
            // A started sync answers 202 Accepted and runs in the background.
            Assert.Equal(HttpStatusCode.Accepted, (await _fixture.Service.PostAsync(page, null)).StatusCode);
            // A second start while the first still runs is refused with a non-success status.
            Assert.False((await _fixture.Service.PostAsync(page, null)).IsSuccessStatusCode);
            Assert.Contains("currently being synchronized", await _fixture.Service.GetStringAsync(page));
            await ServiceFixture.WaitForAsync(async () => (await _fixture.Service.GetStringAsync(page)).Contains("finished with success, "));
            // The success text is followed by a date whose day name ends in "day", then a
            // two-digit day, a month name and a four-digit year.
            Assert.Matches(@"finished with success, \w+day, \d\d \w+ \d{4} ", await _fixture.Service.GetStringAsync(page));

            var branch = await BranchAsync();
            // The folder becomes an SCN node, the main process a PROC node and the sub process a
            // COLLABDIA node.
            Assert.Equal(("SCN", "Folder"), (branch.Nodes[Id(folder)], branch.Names[Id(folder)]));
            Assert.Equal(("PROC", "Main process"), (branch.Nodes[Id(main)], branch.Names[Id(main)]));
            Assert.Equal(("COLLABDIA", "Sub process"), (branch.Nodes[Id(sub)], branch.Names[Id(sub)]));
            // The expected chain, bottom to top, is sub process, main process, folder, E2EROOT.
            Assert.True(branch.Under(Id(sub), Id(main)) && branch.Under(Id(main), Id(folder)) && branch.Under(Id(folder), "E2EROOT"));
            // Only the two tasks become REF_PROCSTEP nodes under the main process; the start
            // event, gateway and end event do not.
            Assert.Equal(new[] { "Confirm order", "Enter order" },
                branch.Nodes.Where(x => x.Value == "REF_PROCSTEP" && branch.Under(x.Key, Id(main))).Select(x => branch.Names[x.Key]).OrderBy(x => x));
            // The diagram is found by the sub process's SolMan id, and its POOL entity carries the
            // main process's id.
            var diagram = branch.Diagrams.Single(x => (string)x["attributes"]["id"] == Id(sub));
            Assert.Equal(Id(main), (string)diagram["entities"].Single(x => (string)x["type"] == "POOL")["id"]);

            // A second sync must leave the same ids, types and names, and byte-equal diagram text,
            // so nothing is duplicated or renamed.
            var before = branch.Subtree(Id(folder));
            await SyncAndWaitAsync(page);
            var after = await BranchAsync();
            Assert.Equal(before, after.Subtree(Id(folder)));
            Assert.Equal(diagram.ToString(), after.Diagrams.Single(x => (string)x["attributes"]["id"] == Id(sub)).ToString());
        }

        [Fact]
        public async Task SubProcessPage_SyncsASubProcessImportedFromSolManTwice()
        {
            // A branch of its own: the first sync adds a document group beside the one SolMan holds.
            var tenant = await _fixture.LinkedTenantAsync("BR_PROD");
            // The scope page takes the scope as form field SelectedScope and starts the import in
            // the background.
            Assert.Equal(HttpStatusCode.Accepted, (await _fixture.Service.PostAsync($"/scope/{tenant}",
                new FormUrlEncodedContent(new Dictionary<string, string> { ["SelectedScope"] = "SCOPE_SALES" }))).StatusCode);
            // The ?. and == true treat a key that is not yet written as "not done" rather than
            // throwing.
            await ServiceFixture.WaitForAsync(async () => (await _fixture.ConfigStore.GetAsync("lastSyncInfoScope_" + tenant))?.Contains("finished with success") == true);
            var sub = (await _fixture.PlatformGetAsync("/api/facets/Processes/Detail/elements"))["elements"].Single(x => (string)x["type"] == "subProcess")["id"];

            await SyncAndWaitAsync($"/tenant/{tenant}/subProcess/{sub}");
            await SyncAndWaitAsync($"/tenant/{tenant}/subProcess/{sub}");

            // The root path ends at the scope's package category, which stands for SolMan's root:
            // the categories above the scope's folders don't become SolMan folders.
            var branch = await BranchAsync("BR_PROD");
            // Only FOLDER1 and FOLDER2 exist as FOLDER nodes, so no extra folders were made from
            // the categories above.
            Assert.Equal(new[] { "FOLDER1", "FOLDER2" }, branch.Nodes.Where(x => x.Value == "FOLDER").Select(x => x.Key).OrderBy(x => x));
        }

        [Fact]
        public async Task SubProcessAndScopePages_WhenTheStereotypesFail_ShowTheFailure()
        {
            // Linked, but without the token the platform's stereotypes can't be read.
            var tenant = Guid.NewGuid();
            (await _fixture.LinkAsync(tenant)).EnsureSuccessStatusCode();
            // A random id that the platform never held; the failure comes before any element is
            // read.
            var sub = Guid.NewGuid();

            // Both pages still answer 202 Accepted; the failure only shows up later in the stored
            // status and on the page.
            Assert.Equal(HttpStatusCode.Accepted, (await _fixture.Service.PostAsync($"/tenant/{tenant}/subProcess/{sub}", null)).StatusCode);
            Assert.Equal(HttpStatusCode.Accepted, (await _fixture.Service.PostAsync($"/scope/{tenant}",
                new FormUrlEncodedContent(new Dictionary<string, string> { ["SelectedScope"] = "SCOPE_SALES" }))).StatusCode);

            // The sub process page's status is read from the config store under
            // lastSyncInfoSubProcess_<id>, with a 30 s limit.
            await ServiceFixture.WaitForAsync(async () =>
                (await _fixture.ConfigStore.GetAsync("lastSyncInfoSubProcess_" + sub))?.StartsWith("Synchronization of the sub process to SAP Solution Manager failed. Unable to update the Symbio stereotypes, ") == true, 30);
            await ServiceFixture.WaitForAsync(async () =>
                (await _fixture.Service.GetStringAsync($"/scope/{tenant}")).Contains("Synchronization of the scope SCOPE_SALES failed. Unable to update the Symbio stereotypes, "), 30);
        }

        [Fact]
        public async Task ManualEvent_SymbioToSolManSync_WritesTheSubProcess()
        {
            var tenant = await _fixture.LinkedTenantAsync();
            var (_, main, sub) = await CreateSubProcessAsync();

            // An eventManual with header SolManAction=SymbioToSolManSync starts the same sync as
            // the page.
            var response = await _fixture.PostEventAsync(ElementEvent("eventManual", tenant, sub), "SolManAction", "SymbioToSolManSync");

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // The event's answer comes before the sync is done, so the branch is polled.
            await ServiceFixture.WaitForAsync(async () => (await BranchAsync()).Under(Id(sub), Id(main)));
        }

        [Fact]
        public async Task WorkflowStateChanged_SyncsOnlyAnElementMarkedForRelease()
        {
            var tenant = await _fixture.LinkedTenantAsync();
            var (_, main, sub) = await CreateSubProcessAsync();

            // Without the release flag the service answers with a JSON body whose type is Skipped
            // and writes nothing.
            var skipped = JObject.Parse(await (await _fixture.PostEventAsync(ElementEvent("eventWorkflowStateChanged", tenant, sub))).Content.ReadAsStringAsync());
            Assert.Equal(("Skipped", "Sync skipped because element is not marked for release."), ((string)skipped["type"], (string)skipped["message"]));
            Assert.False((await BranchAsync()).Nodes.ContainsKey(Id(sub)));

            // The extra text lands inside the element object, after its type, and sets
            // customSynctosolman to true.
            var marked = ElementEvent("eventWorkflowStateChanged", tenant, sub, ",\"attributes\":{\"customSynctosolman\":{\"127\":true}}");
            Assert.Equal(HttpStatusCode.OK, (await _fixture.PostEventAsync(marked)).StatusCode);
            await ServiceFixture.WaitForAsync(async () => (await BranchAsync()).Under(Id(sub), Id(main)));
        }

        [Fact]
        public async Task ElementDeleted_RemovesTheSubProcessAndTheGroupItWouldLeaveEmpty()
        {
            var tenant = await _fixture.LinkedTenantAsync();
            var (_, main, sub) = await CreateSubProcessAsync();
            await SyncAndWaitAsync($"/tenant/{tenant}/subProcess/{sub}");
            // The diagram group's id is derived from the main process's id with the DIAGRAMGRP
            // kind.
            var diagramGroup = IdentityManager.GetSolManIds(main.ToString(), "DIAGRAMGRP");
            Assert.True((await BranchAsync()).Under(Id(sub), diagramGroup));

            var response = await _fixture.PostEventAsync(ElementEvent("eventElementDeleted", tenant, sub));

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            var branch = await BranchAsync();
            // The branch is read right after the answer, so the removal is done by the time the
            // event is answered; the group goes too, since nothing else was under it.
            Assert.False(branch.Nodes.ContainsKey(Id(sub)) || branch.Nodes.ContainsKey(diagramGroup));
            // The main process itself stays, still a PROC node.
            Assert.Equal("PROC", branch.Nodes[Id(main)]);
        }

        [Fact]
        public async Task SubProcessPage_SavesTheDocumentNodesOfAStep_ADocumentWithTwoLinksStaysUnderItsStepAndLinked()
        {
            var tenant = await _fixture.LinkedTenantAsync();
            var (_, _, sub) = await CreateSubProcessAsync();
            // ToDictionary throws on two tasks with the same name; the diagram has "Enter order"
            // and "Confirm order".
            var tasks = await TasksAsync(sub);
            var (enter, confirm) = (tasks["Enter order"], tasks["Confirm order"]);
            var manual = Guid.NewGuid();
            // The same link object serves as both viewer and editor link of the new document.
            var links = new JObject { ["127"] = new JArray(new JObject { ["title"] = "Manual", ["address"] = "http://docs/manual", ["fullAddress"] = "http://docs/manual" }) };
            using (var platform = _fixture.Platform())
            {
                var document = new JObject { ["id"] = manual, ["type"] = "knowledgeStructureDocument", ["attributes"] = new JObject { ["name"] = new JObject { ["1033"] = "Manual" }, ["viewerLinks"] = links, ["editorLinks"] = links } };
                // Makes the new document a guideline of the Confirm order task.
                var related = new JObject { ["id"] = confirm["id"], ["related"] = new JObject { ["guidelines"] = new JArray(new JObject { ["id"] = manual }) } };
                (await platform.PostAsync("/api/facets/knowledge/Detail/elements", new StringContent(new JObject { ["elements"] = new JArray(document) }.ToString(), Encoding.UTF8, "application/json"))).EnsureSuccessStatusCode();
                (await platform.PostAsync("/api/facets/Processes/Detail/elements", new StringContent(new JObject { ["elements"] = new JArray(related) }.ToString(), Encoding.UTF8, "application/json"))).EnsureSuccessStatusCode();
            }

            await SyncAndWaitAsync($"/tenant/{tenant}/subProcess/{sub}");

            // The document node is made under the process step of the task it is linked to.
            Assert.True((await BranchAsync()).Under(DocumentNode(confirm, manual), Step(confirm)));
            var after = await TasksAsync(sub);
            // After the sync the platform still links the task to exactly this one document.
            Assert.Equal(manual.ToString(), (string)after["Confirm order"]["related"]["guidelines"].Single()["id"]);
            // The Work instruction document that CreateSubProcessAsync linked to Enter order.
            var instruction = Guid.Parse((string)enter["related"]["guidelines"].Single()["id"]);
            // The node ids are kept on the task as text with a comma after each id; a missing
            // attribute becomes "" so the assert fails instead of throwing.
            Assert.Contains(DocumentNode(enter, instruction) + ",", (string)after["Enter order"]["attributes"]["customSolmandocumentnodesids"]?["127"] ?? "");
        }

        [Fact]
        public void ASaveThePlatformRefuses_FailsTheTaskShapeAndTheConsolidation()
        {
            var task = new GlobalTask(new SymbioRestBL(), new CoronaService(new ICoronaCreator[0]));
            var shape = new Element<ElementContentProperties> { Id = Guid.NewGuid(), CreationId = Guid.NewGuid(), Type = "task", Properties = new ElementContentProperties { ShapeId = Guid.NewGuid() } };
            var unknownToken = new ExternalSystemDataSolMan { SymbioApiUrl = _fixture.PlatformUrl, SymbioToken = "unknown-token" };
            // Any exception type passes; the test only needs the refusal not to be swallowed.
            Assert.ThrowsAny<Exception>(() => task.CreateAndAddEntityToDiagram(new JsonStructure(), new Diagram(), shape, new Element { Id = Guid.NewGuid() }, unknownToken));

            // The consolidation saves a sub process without the document SolMan no longer holds.
            var sub = new Element { Id = Guid.NewGuid(), Type = "subProcess" };
            sub.SetAttributeValue("customSolmanid", "SP1");
            // The sub process links a document, so the consolidation has a change to save back to
            // the platform.
            sub.Related["guidelines"] = new List<Element> { new Element { Id = Guid.NewGuid() } };
            // GetElements answers with this sub process, and with Refuses set, saving a non-empty
            // collection fails.
            var platform = DispatchProxy.Create<ISymbioRestBL, NoPlatform>();
            ((NoPlatform)(object)platform).Elements = new ElementCollection(new List<Element> { sub });
            ((NoPlatform)(object)platform).Refuses = true;
            // The null arguments are not used on this path; both related-element consolidations
            // share the same proxy.
            var consolidation = new SolManConsolidateBL(platform, null, new IRelatedElementConsolidation[] { new RelatedElementConsolidation(platform, null), new ProcessStepOriginalConsolidation(platform, null) });
            // The refused save ends as false from ConsolidateProcessElements rather than as an
            // exception.
            Assert.False(consolidation.ConsolidateProcessElements(new ExternalSystemDataSolMan(), new JsonStructure()));
        }

        [Fact]
        public async Task BestPracticeDocumentWithItsSolManId_StaysLinkedOnTheTaskAndInTheBranch()
        {
            var tenant = await _fixture.LinkedTenantAsync();
            var link = new JObject { ["title"] = "Guide", ["address"] = "https://example.com/guide", ["fullAddress"] = "https://example.com/guide" };
            // Merged into the Work instruction document's attributes, so the document already
            // carries a SolMan type and id before the sync.
            var (_, _, sub) = await CreateSubProcessAsync(new JObject
            {
                ["customSolmandocumenttype"] = new JObject { ["127"] = "BESTPRACTICEDOCU" },
                ["customSolmandocumentid"] = new JObject { ["127"] = "DOCBP1" },
                ["links"] = new JObject { ["127"] = new JArray(link) }
            });

            await SyncAndWaitAsync($"/tenant/{tenant}/subProcess/{sub}");

            // The branch keeps the document under its given id DOCBP1 and type; GetValueOrDefault
            // gives null, and so a failed assert, when the node is missing.
            Assert.Equal("BESTPRACTICEDOCU", (await BranchAsync()).Nodes.GetValueOrDefault("DOCBP1"));
            // The diagram content is read through the sub process's versionId, not its element id.
            var version = (await _fixture.PlatformGetAsync($"/api/facets/Processes/Detail/elements/{sub}"))["elements"].Single()["versionId"];
            var task = (await _fixture.PlatformGetAsync($"/api/facets/Processes/Detail/elements/{version}/content"))["elements"]
                .Single(x => (string)x["attributes"]["name"]["1033"] == "Enter order");
            // The task's entry for the document ends in ",DOCBP1,BESTPRACTICEDOCU;", so the node
            // stays tied to the document's own id and type.
            Assert.EndsWith(",DOCBP1,BESTPRACTICEDOCU;", (string)task["attributes"]["customSolmandocumentnodesids"]?["127"]);
        }

        [Fact]
        public void SolManRefusingTheRetry_TheErrorCarriesSolMansReason()
        {
            var wrapper = new SapSolManServiceWrapper(new SapSerializer(), new SapSolManApiService());
            var system = SolManSystem("NO_BRANCH");

            var read = Assert.Throws<ApiException>(() => wrapper.GetAllStructure(system, null, null, _fixture.ConfigStore));
            // The message is the status code, "; " and the reason text SolMan sent, here 404 and
            // "Unknown branch or scope.".
            Assert.Equal("404; Unknown branch or scope.", read.Data["UserMessage"]);
            var update = Assert.Throws<ApiException>(() => wrapper.UpdateSolManStructure(system, new JsonStructure(), null, null, _fixture.ConfigStore));
            Assert.Equal("404; Unknown branch.", update.Data["UserMessage"]);
        }

        [Fact]
        public async Task OneSolManClient_ARequestStartedWhileAnotherWaits_LeavesTheWaitingOneItsSession()
        {
            // Every call goes through to the service's real store, except the one cookie read that
            // is held.
            var store = DispatchProxy.Create<IConfigStore, HeldStore>();
            var held = (HeldStore)(object)store;
            held.Store = _fixture.ConfigStore;
            var system = SolManSystem("BR_DEV");
            // Each SolManSystem call gives a new tenant id, so this client's token and cookies sit
            // under keys no other test uses.
            var api = new SapSolManApiService().GetSapSolManApi(system, store);
            // The first call opens a session and stores its token and cookies.
            await api.GetAllSolutionsAsync();

            // From here on, the next read of a Cookies_ key is held until the test releases it.
            var release = held.Release = new TaskCompletionSource();
            // Not awaited yet: the update reads its cookies and then waits in HoldAsync.
            var update = api.UpdateSolManStructureAsync("BR_DEV", "{\"sections\":[]}");
            // Past this point the update has its cookie value in hand.
            await held.Reached.Task;
            // The session is dropped, as after a refused request, and the next request asks for a new one.
            await _fixture.ConfigStore.AddOrUpdateAsync("X-CSRF-Token_" + system.SymbioTenantId, null);
            await _fixture.ConfigStore.AddOrUpdateAsync("Cookies_" + system.SymbioTenantId, null);
            // Release is already null, so this request's cookie read is not held.
            await api.GetAllSolutionsAsync();
            // The held update goes on with the session values it read before they were cleared.
            release.SetResult();

            // Awaiting rethrows any failure of the update, so the test passes only if the waiting
            // request kept a usable session.
            await update;
        }

        [Fact]
        public void Shapes_BecomeEntitiesOfTheirSolManTypes_NamedByTextKeys()
        {
            // Elements is never set on this proxy, so it answers null.
            var factory = new DiagramElementFactory(DispatchProxy.Create<ISymbioRestBL, NoPlatform>(), new CoronaService(new ICoronaCreator[0]));
            var process = new Element { Id = Guid.NewGuid() };
            var diagram = new Diagram();
            // Each tuple pairs a platform shape type with the SolMan entity type and layout
            // concept expected for it.
            var shapes = new[] { ("evStart", "EVENT", "StartEvent"), ("task", "ACTIVITY", "Task"), ("ruleXor", "GATEWAY", "Gateway"), ("evEnd", "EVENT", "EndEvent") };

            foreach (var (type, entityType, concept) in shapes)
            {
                var shape = new Element<ElementContentProperties> { Id = Guid.NewGuid(), CreationId = Guid.NewGuid(), Type = type, Properties = new ElementContentProperties { ShapeId = Guid.NewGuid() } };
                shape.SetAttributeValue("name", 1033, type + " shape");
                shape.SetAttributeValue("BestPracticeId", "PS1");
                // Each shape gets the factory's type-specific element, which adds one entity to
                // the shared diagram.
                factory.CreateDiagramElement(shape, process, false).CreateAndAddEntityToDiagram(new JsonStructure(), diagram, shape, process, new ExternalSystemDataSolMan());

                // The entity the last call added.
                var entity = diagram.Entities.Last();
                Assert.Equal((entityType, concept), (entity.Type, entity.Layout.Concept));
                // The entity's Name is a key into diagram.Texts, which holds the shape's name.
                Assert.Equal(type + " shape", diagram.Texts.Single(x => x.Id == entity.Name).Text);
                // Every entity sits under the ROLE id derived from the process.
                Assert.Equal(IdentityManager.GetSolManIds(process.Id.ToString(), "ROLE"), entity.ParentId);
                if (type == "task")
                    Assert.Equal((IdentityManager.GetSolManIds(shape.CreationId.ToString(), "ELEMENT"), "PS1"), (entity.Id, entity.RefId));
            }

            // The gateway's layout carries a Marker decorator.
            Assert.Contains("<DECORATOR1>Marker</DECORATOR1>", diagram.Entities.Single(x => x.Type == "GATEWAY").Layout.Decorator);
            // A shape type the factory has no mapping for, here lane, throws
            // BusinessLogicException.
            Assert.Throws<BusinessLogicException>(() => factory.CreateDiagramElement(new Element { Type = "lane" }, process, false));
        }

        [Fact]
        public void MarkElementsForDeletion_MarksTheParentsLeftEmpty_UpToButNotTheE2ERoot()
        {
            var element = Guid.NewGuid();
            // Only the marking runs, so the services the removal is built with are not needed.
            var removal = new SapRemovalBL(null, null, null);
            var deleted = new ElementCollection(new List<Element> { new Element { Id = element, Type = "subProcess" } });

            var withSteps = Structure(element, true);
            // With steps, "P" keeps its group, so only the element and "DG" are marked with "X";
            // the returned structure holds "DG", the highest node left empty.
            Assert.Equal("DG", removal.MarkElementsForDeletion(deleted, withSteps).SectionNodes.Single().SectionNodeId);
            Assert.Equal(new HashSet<string> { Id(element), "DG" }, withSteps.SectionNodes.Where(x => x.SectionNodeDeleted == "X").Select(x => x.SectionNodeId).ToHashSet());

            var alone = Structure(element, false);
            // Without steps, each parent is emptied in turn up to "FG"; only the E2E root stays
            // unmarked.
            Assert.Equal("FG", removal.MarkElementsForDeletion(deleted, alone).SectionNodes.Single().SectionNodeId);
            Assert.Equal("E2E", alone.SectionNodes.Single(x => x.SectionNodeDeleted != "X").SectionNodeId);
        }

        /// <summary>
        /// The service's config store, which holds the next read of the cookies (after the read)
        /// until released.
        /// </summary>
        public class HeldStore : DispatchProxy
        {
            /// <summary>
            /// The store that every call is passed on to.
            /// </summary>
            public IConfigStore Store;
            /// <summary>
            /// One-shot: set by the test, cleared on the first held read.
            /// </summary>
            public TaskCompletionSource Release;
            /// <summary>
            /// With asynchronous continuations, SetResult in HoldAsync does not run the test's code
            /// after await Reached inside that call.
            /// </summary>
            public TaskCompletionSource Reached = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

            protected override object Invoke(MethodInfo targetMethod, object[] args)
            {
                // The call is always made on the real store first; holding only delays the
                // finished task.
                var result = targetMethod.Invoke(Store, args);
                // Only a GetAsync for a key starting with "Cookies_" is held, and only while
                // Release is set.
                if (Release == null || targetMethod.Name != nameof(IConfigStore.GetAsync) || !((string)args[0]).StartsWith("Cookies_"))
                    return result;
                var release = Release.Task;
                // Cleared at once, so every later cookie read goes straight through.
                Release = null;
                return HoldAsync((Task<string>)result, release);
            }

            private async Task<string> HoldAsync(Task<string> read, Task release)
            {
                // The value is read before Reached is signalled, so the test can clear the store
                // without changing what the held caller gets.
                var value = await read;
                Reached.SetResult();
                await release;
                return value;
            }
        }

        /// <summary>The SolMan stand-in's system with the given branch, for a tenant of its own.</summary>
        private ExternalSystemDataSolMan SolManSystem(string branch) => new ExternalSystemDataSolMan
        {
            SolManApiUrl = _fixture.SolManUrl.TrimEnd('/'), SolManUsername = "SMUSER", SolManPassword = "Welcome1",
            SolManSolutionId = "SOL1", SolManBranchId = branch, SymbioTenantId = Guid.NewGuid().ToString()
        };

        /// <summary>
        /// A platform client without a platform: GetElements answers Elements, a save of elements
        /// succeeds unless Refuses is set, and the rest answers nothing.
        /// </summary>
        public class NoPlatform : DispatchProxy
        {
            public ElementCollection Elements { get; set; }
            /// <summary>
            /// When true, a save of a non-empty collection fails with HttpRequestException, while
            /// an empty save still succeeds.
            /// </summary>
            public bool Refuses { get; set; }

            /// <summary>
            /// Dispatches by method name only, so overloads with the same name get the same answer.
            /// </summary>
            protected override object Invoke(MethodInfo targetMethod, object[] args) => targetMethod.Name switch
            {
                nameof(ISymbioRestBL.GetElements) => Elements,
                nameof(ISymbioRestBL.CreateOrUpdateElementAsync) => Refuses && ((ElementCollection)args[0]).Elements.Count > 0
                    ? Task.FromException<ElementCollection>(new HttpRequestException("The platform refused the save."))
                    : Task.FromResult(new ElementCollection()),
                _ => null
            };
        }

        /// <summary>
        /// The SolMan id the connector derives for a platform element, with the ELEMENT kind.
        /// </summary>
        private static string Id(Guid element) => IdentityManager.GetSolManIds(element.ToString(), "ELEMENT");

        /// <summary>The process step reference of a task of the platform, and a document node under it.</summary>
        private static string Step(JToken task) => IdentityManager.GetSolManIds((string)task["creationId"], "ELEMENT");

        /// <summary>
        /// The first 11 characters of the step's id, "_", and the first 10 characters of the
        /// document's GUID, as in "…_0f8fad5b-d" for a GUID that starts "0f8fad5b-d9cb".
        /// </summary>
        private static string DocumentNode(JToken task, Guid document) => Step(task).Substring(0, 11) + "_" + document.ToString().Substring(0, 10);

        /// <summary>The tasks of the sub process's diagram on the platform, by name.</summary>
        private async Task<Dictionary<string, JToken>> TasksAsync(Guid sub) =>
            (await _fixture.PlatformGetAsync($"/api/facets/Processes/Detail/elements/{sub}/content"))["elements"]
                .Where(x => (string)x["type"] == "task").ToDictionary(x => (string)x["attributes"]["name"]["1033"]);

        /// <summary>
        /// E2E root, folder group, folder, process group, process, its diagram group with the
        /// element's diagram and, when asked, its process steps group.
        /// </summary>
        private static JsonStructure Structure(Guid element, bool withSteps)
        {
            // Each node is placed under the one before it, so "FG" sits under "E2E" and the
            // element's COLLABDIA node under "DG".
            var json = new JsonStructure();
            var chain = new[] { ("E2E", "E2EROOT"), ("FG", "FOLDERGRP"), ("F", "FOLDER"), ("PG", "PROCGRP"), ("P", "PROC"), ("DG", "DIAGRAMGRP"), (Id(element), "COLLABDIA") };
            for (var i = 0; i < chain.Length; i++)
            {
                json.SectionNodes.Add(new SectionNode(chain[i].Item1, chain[i].Item2));
                if (i > 0)
                    json.SetNodeStructure(chain[i].Item1, chain[i - 1].Item1);
            }
            if (withSteps)
                json.SetGroupNode("SG", "Process Steps", "PROCSTEPGRP", "P");
            return json;
        }

        /// <summary>
        /// The extra text is inserted inside the element's object, after its type.
        /// </summary>
        private string ElementEvent(string type, Guid tenant, Guid element, string more = "") =>
            _fixture.Event(type, tenant, $"{{\"elements\":[{{\"id\":\"{element}\",\"type\":\"subProcess\"{more}}}]}}");

        private async Task SyncAndWaitAsync(string page)
        {
            Assert.Equal(HttpStatusCode.Accepted, (await _fixture.Service.PostAsync(page, null)).StatusCode);
            await ServiceFixture.WaitForAsync(async () =>
            {
                var text = await _fixture.Service.GetStringAsync(page);
                // Both checks are needed: an earlier sync's success text can still be on the page
                // while a new run is in progress.
                return text.Contains("finished with success") && !text.Contains("currently being synchronized");
            });
        }

        /// <summary>
        /// Makes in the platform stand-in a folder, a main process and a sub process whose diagram
        /// runs start event, task, gateway, task, end event; the first task has a role, an
        /// executable and a document (with the given attributes too), the second the role.
        /// </summary>
        private async Task<(Guid Folder, Guid Main, Guid Sub)> CreateSubProcessAsync(JObject documentAttributes = null)
        {
            using var platform = _fixture.Platform();
            // Throws on a non-success status, so a refused setup fails the test here; returns the
            // parsed answer.
            async Task<JObject> Send(HttpMethod method, string path, JObject body)
            {
                var response = await platform.SendAsync(new HttpRequestMessage(method, path) { Content = new StringContent(body.ToString(), Encoding.UTF8, "application/json") });
                response.EnsureSuccessStatusCode();
                return JObject.Parse(await response.Content.ReadAsStringAsync());
            }
            // A null id is sent as JSON null, which the diagram shapes use.
            JObject Element(Guid? id, string type, string name) =>
                new JObject { ["id"] = id?.ToString(), ["type"] = type, ["attributes"] = new JObject { ["name"] = new JObject { ["1033"] = name } } };
            JObject Elements(params JObject[] elements) => new JObject { ["elements"] = new JArray(elements) };
            JArray Related(Guid id) => new JArray(new JObject { ["id"] = id.ToString() });

            // Fresh GUIDs for every call, so repeated calls on one platform don't collide.
            var (role, executable, document, folder, main, sub) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
            await Send(HttpMethod.Post, "/api/facets/Roles/Detail/elements", Elements(Element(role, "role", "Sales clerk")));
            var exe = Element(executable, "applicationService", "Create Sales Order");
            // The executable becomes a transaction with id EXEC1.
            exe["stereotype"] = "EXECTRANLOGCOMP";
            exe["attributes"]["id"] = new JObject { ["127"] = "EXEC1" };
            exe["attributes"]["customExecutabletype"] = new JObject { ["127"] = "Transaction" };
            await Send(HttpMethod.Post, "/api/facets/it/Detail/elements", Elements(exe));
            var doc = Element(document, "knowledgeStructureDocument", "Work instruction");
            ((JObject)doc["attributes"]).Merge(documentAttributes);
            await Send(HttpMethod.Post, "/api/facets/knowledge/Detail/elements", Elements(doc));

            var house = (string)(await _fixture.PlatformGetAsync("/api/facets/Processes/tree/elements"))["elements"].First(x => (string)x["type"] == "processHouse")["id"];
            var tree = Element(folder, "subCategory", "Folder");
            tree["children"] = new JArray(Element(main, "mainProcess", "Main process"));
            tree["children"][0]["children"] = new JArray(Element(sub, "subProcess", "Sub process"));
            // The tree posted is house, folder (subCategory), main process, sub process.
            await Send(HttpMethod.Post, "/api/facets/Processes/tree/elements", Elements(new JObject { ["id"] = house, ["children"] = new JArray(tree) }));

            // Shapes in diagram order, indexes 0 to 4; only the two tasks get related elements.
            var shapes = new[] { Element(null, "evStart", "Order received"), Element(null, "task", "Enter order"), Element(null, "ruleXor", "Order valid?"), Element(null, "task", "Confirm order"), Element(null, "evEnd", "Order confirmed") };
            shapes[1]["related"] = new JObject { ["executiveRole"] = Related(role), ["transactions"] = Related(executable), ["guidelines"] = Related(document) };
            shapes[3]["related"] = new JObject { ["executiveRole"] = Related(role) };
            // Each shape has the one before it as predecessor: i = 0 gives an empty range and i =
            // 3 gives [2], so the five shapes form one chain.
            var models = shapes.Select((x, i) => new JObject { ["element"] = x, ["contentShapeInfo"] = new JObject { ["index"] = i, ["predecessors"] = new JArray(Enumerable.Range(i - 1, i == 0 ? 0 : 1)) } });
            await Send(HttpMethod.Put, $"/api/facets/Processes/elements/{sub}/content", new JObject { ["contentModels"] = new JArray(models) });
            return (folder, main, sub);
        }

        private async Task<BranchView> BranchAsync(string branchId = "BR_DEV")
        {
            using var solMan = _fixture.SolMan();
            // Reads the whole branch; every section's content is JSON text that is parsed again
            // below.
            var document = JObject.Parse(await solMan.GetStringAsync($"sap/opu/odata/sap/ProcessManagement/BranchContentSet(BranchId='{branchId}',ScopeId='',SiteId='',SystemRole='P')/$value"));
            var sections = document["sections"].ToDictionary(x => (string)x["id"], x => JToken.Parse((string)x["content"]));
            var branch = new BranchView
            {
                Nodes = sections["NODES"].ToDictionary(x => (string)x["occ_id"], x => (string)x["obj_type"]),
                Names = sections["ELEMENT-NAMES"]["D"].GroupBy(x => (string)x["occ_id"]).ToDictionary(x => x.Key, x => (string)x.First()["name"]),
                Diagrams = (JArray)sections["Graphic"]["graphic"]["diagrams"]
            };
            // Turns parent-to-children lists into a child-to-parent map; a child listed twice
            // keeps its last parent.
            foreach (var relation in sections["NODES-STRUCTURE"])
            {
                foreach (var child in relation["children"])
                    branch.Parents[(string)child] = (string)relation["parent_occ"];
            }
            return branch;
        }

        /// <summary>
        /// The SolMan stand-in's branch as read with its GET route.
        /// </summary>
        private class BranchView
        {
            public Dictionary<string, string> Nodes { get; set; }
            public Dictionary<string, string> Names { get; set; }
            public Dictionary<string, string> Parents { get; } = new Dictionary<string, string>();
            public JArray Diagrams { get; set; }

            public bool Under(string node, string ancestor)
            {
                // Walks up one parent at a time; the walk stops at a node that is missing from
                // Nodes or has no parent, so for sub, main, folder, Under(sub, folder) is true
                // after two steps.
                while (Nodes.ContainsKey(node) && Parents.TryGetValue(node, out node))
                {
                    if (node == ancestor)
                        return true;
                }
                return false;
            }

            /// <summary>
            /// The node and those under it, each as "id type name", in order.
            /// </summary>
            public List<string> Subtree(string root) =>
                Nodes.Keys.Where(x => x == root || Under(x, root)).Select(x => $"{x} {Nodes[x]} {Names.GetValueOrDefault(x)}").OrderBy(x => x).ToList();
        }
    }
}
