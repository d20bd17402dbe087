/*
 * Tests the scope sync pages against the service and platform. /scope/{tenant} imports a SolMan
 * scope under the SAP processes root stored for the tenant, and /tenant/{tenant}/category/{id}
 * imports it under an existing category. The helpers post the selected scope as a form field, poll
 * the config store until lastSyncInfoScope_{tenant} holds a result, walk the platform tree child
 * by child through customSolmanid, and read diagram content by version id. Further tests cover an
 * empty scope selection, numbering of repeated runs, a large write through SymbioRestBL, the
 * linking of diagram documents, and the private node-type mapping of SolManStructureExportBL,
 * called by reflection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using SolManConnector.SapSolManBL.ExportBL;
using SolManConnector.SymbioServiceBL;
using SolManConnector.Utility;
using Symbio.Service.Core.Data;
using Xunit;

namespace SolManConnector.Tests
{
    /// <summary>
    /// The scope sync pages: a SolMan scope's process structure imported into the platform.
    /// </summary>
    [Collection("service")]
    public class ScopeSyncTests
    {
        private readonly ServiceFixture _fixture;

        public ScopeSyncTests(ServiceFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public async Task ScopePage_ImportsTheBestPracticeStructureWithDiagramAndLibraryElements()
        {
            var tenant = await _fixture.LinkedTenantAsync();
            var page = "/scope/" + tenant;
            // The page's drop-down must offer SCOPE_SALES, shown as Sales, before it is posted.
            Assert.Contains("<option value=\"SCOPE_SALES\">Sales</option>", await _fixture.Service.GetStringAsync(page));

            await SyncAsync(tenant, page, "SCOPE_SALES", "Sales");

            // The root id is stored per tenant under sapProcessesRoot_, and one run makes exactly
            // one child category under it.
            var sapRoot = await ElementAsync(await _fixture.ConfigStore.GetAsync("sapProcessesRoot_" + tenant));
            var category = await ElementAsync(sapRoot["children"].Single()["id"]);
            // The category name is the scope name, the run number 1 and the current UTC date in
            // yyyy.MM.dd form.
            Assert.Equal($"Sales 1 {DateTime.UtcNow:yyyy.MM.dd}", Attribute(category, "name"));
            var scenario = await ChildAsync(await ChildAsync(category, "FOLDER1"), "SCN1");
            Assert.NotNull(await ChildAsync(scenario, "PROC2"));
            var process = await ChildAsync(scenario, "PROC1");
            // Compared as one tuple: type mainProcess, state released and read-only set.
            Assert.Equal(("mainProcess", "released", true), ((string)process["type"], (string)process["state"], (bool)process["setReadOnly"]));
            Assert.Equal("user", (string)process["related"]["owner"].Single()["type"]);
            Assert.Equal("DOC1", Attribute(process["related"]["guidelines"].Single(), "customSolmandocumentid"));

            var diagram = await ChildAsync(process, "DIA1");
            Assert.Equal("subProcess", (string)diagram["type"]);
            var shapes = await ContentAsync(diagram);
            // Shapes in content order with their SolMan ids: start event, two tasks, an XOR
            // gateway, a third task and the end event.
            Assert.Equal(new[] { "evStart EV1", "task PSR1", "task PSR2", "ruleXor GW1", "task PSR3", "evEnd EV2" },
                shapes.Select(x => $"{x["type"]} {Attribute(x, "customSolmanid")}"));
            // The end event is reached from two paths, so it lists two predecessors.
            Assert.Equal(2, shapes.Last()["properties"]["predecessors"].Count());
            // shapes[1] is the task PSR1, whose relations are checked next.
            var step = shapes[1]["related"];
            Assert.Equal("EXEC1", Attribute(step["transactions"].Single(), "id"));
            Assert.Equal("PS1", Attribute(step["nonLocalBestPracticeTasks"].Single(), "id"));
            Assert.Equal("ROLE1", Attribute(step["responsibleRole"].Single(), "id"));
        }

        [Fact]
        public async Task ScopePage_SubProcessShapeKeepsEveryRelationItCollected()
        {
            var tenant = await _fixture.LinkedTenantAsync();
            // Adds to PROC2 a diagram group and the diagram DIA2 drawn by BillingGraphic, whose
            // sub-process step in the ROLE1 lane refers to PS1.
            await _fixture.ImportToSolManAsync(
                new JArray(ServiceFixture.Node("PROC2DIAGRP", "DIAGRAMGRP", ("DESCRIPTION", "Diagrams")), ServiceFixture.Node("DIA2", "PROCDIA", ("DESCRIPTION", "Billing"))),
                new JArray(ServiceFixture.Children("PROC2", "PROC2DIAGRP"), ServiceFixture.Children("PROC2DIAGRP", "DIA2")),
                JObject.Parse(BillingGraphic));

            await SyncAsync(tenant, "/scope/" + tenant, "SCOPE_SALES", "Sales");

            var sapRoot = await ElementAsync(await _fixture.ConfigStore.GetAsync("sapProcessesRoot_" + tenant));
            var scenario = await ChildAsync(await ChildAsync(await ElementAsync(sapRoot["children"].Single()["id"]), "FOLDER1"), "SCN1");
            var diagram = await ChildAsync(await ChildAsync(scenario, "PROC2"), "DIA2");
            var shape = (await ContentAsync(diagram)).Single(x => (string)x["type"] == "subProcess");
            // The subProcess shape's shapeId property holds the id of the element that carries the
            // relations, so that element is read.
            var related = (await ElementAsync(shape["properties"]["shapeId"]))["related"];
            // The lane role ROLE1 must be the executive role here, while in the first test a
            // task's role is related as responsibleRole.
            Assert.Equal("ROLE1", Attribute(related["executiveRole"].Single(), "id"));
            Assert.Equal("PS1", Attribute(related["nonLocalBestPracticeTasks"].Single(), "id"));
        }

        [Fact]
        public async Task CategoryPage_ImportsTheScopeProcessesUnderTheGivenCategory()
        {
            var tenant = await _fixture.LinkedTenantAsync();
            // A fresh category made on the platform is the import target, so earlier runs do not
            // share it.
            var categoryId = await NewCategoryAsync();
            var page = $"/tenant/{tenant}/category/{categoryId}";
            Assert.Contains("<option value=\"SAP_DEFAULT_SCOPE\">Default Scope</option>", await _fixture.Service.GetStringAsync(page));

            await SyncAsync(tenant, page, "SAP_DEFAULT_SCOPE", "Default Scope");

            var category = await ElementAsync(categoryId);
            // The given category takes the scope root's SolMan id E2EROOT, and the scope's folders
            // are placed directly under it.
            Assert.Equal("E2EROOT", Attribute(category, "customSolmanid"));
            var process = await ChildAsync(await ChildAsync(await ChildAsync(category, "FOLDER2"), "SCN2"), "PROC3");
            var diagram = await ChildAsync(process, "DIA3");
            // Attribute values are read as strings, so the synced flag compares as "True".
            Assert.Equal(("subProcess", "COLLABDIA", "True"),
                ((string)diagram["type"], Attribute(diagram, "customSolmandiagramtype"), Attribute(diagram, "customSolmanInitialysynced")));
            // Casting to bool? lets a missing setReadOnly pass; unlike the scope page's process,
            // this diagram must not be read-only.
            Assert.NotEqual(true, (bool?)diagram["setReadOnly"]);
            var shapes = await ContentAsync(diagram);
            // The middle task has no customSolmanid, so its entry ends in a space.
            Assert.Equal(new[] { "evStart EV31", "task ", "evEnd EV32" }, shapes.Select(x => $"{x["type"]} {Attribute(x, "customSolmanid")}"));
            Assert.Equal("ROLE1", Attribute(shapes[1]["related"]["responsibleRole"].Single(), "id"));
        }

        [Fact]
        public async Task BothPages_WithoutSelectedScope_ShowNotSelectedAndImportNothing()
        {
            var tenant = await _fixture.LinkedTenantAsync();

            // Both pages answer OK, not Accepted, to an empty selection and show the not-selected
            // message; the category page gets a random id.
            foreach (var page in new[] { "/scope/" + tenant, $"/tenant/{tenant}/category/{Guid.NewGuid()}" })
            {
                var response = await PostScopeAsync(page, "");
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                Assert.Contains("You have not selected a scope!", await response.Content.ReadAsStringAsync());
            }
            // No lastSyncScope_ key may be stored for the tenant after either post.
            Assert.False(await _fixture.ConfigStore.ExistsAsync("lastSyncScope_" + tenant));
        }

        [Fact]
        public async Task SecondRunOfAScope_MakesTheNextNumberedPackageCategory()
        {
            var tenant = await _fixture.LinkedTenantAsync();
            var page = "/scope/" + tenant;

            await SyncAsync(tenant, page, "SCOPE_SALES", "Sales");
            await SyncAsync(tenant, page, "SCOPE_SALES", "Sales");

            var sapRoot = await ElementAsync(await _fixture.ConfigStore.GetAsync("sapProcessesRoot_" + tenant));
            var names = new List<string>();
            foreach (var child in sapRoot["children"])
                names.Add(Attribute(await ElementAsync(child["id"]), "name"));
            // Two runs of SCOPE_SALES make two categories in child order, numbered 1 and 2, with
            // the same date.
            Assert.Equal(new[] { 1, 2 }.Select(x => $"Sales {x} {DateTime.UtcNow:yyyy.MM.dd}"), names);
        }

        [Fact]
        public async Task WriteOfMoreThanABatch_WithAnElementOfManyChildren_WritesAndAnswersEachElementOnce()
        {
            var parent = new Element { Id = Guid.NewGuid(), Type = "subCategory" };
            // One parent with 21 children plus 20 more elements gives 21 top-level elements and 42
            // in all.
            parent.Children.AddRange(Enumerable.Range(0, 21).Select(x => new Element { Id = Guid.NewGuid(), Type = "mainProcess" }));
            var elements = new List<Element> { parent };
            elements.AddRange(Enumerable.Range(0, 20).Select(x => new Element { Id = Guid.NewGuid(), Type = "subCategory" }));

            var result = await new SymbioRestBL().CreateOrUpdateElementAsync(new ElementCollection(elements),
                _fixture.PlatformUrl, ServiceFixture.PlatformToken, "Processes", "tree", new List<int>());

            // Ids are sorted on both sides, so the answer's order does not matter but a missing or
            // repeated element does.
            Assert.Equal(elements.Select(x => x.Id).OrderBy(x => x), result.Elements.Select(x => x.Id).OrderBy(x => x));
            // Read back, the parent must hold all 21 children.
            Assert.Equal(21, (await ElementAsync(parent.Id))["children"].Count());
        }

        [Fact]
        public void DiagramDocumentOfASubProcessShape_LinkedBeforeByTheShapesId_IsNotLinkedTwice()
        {
            var service = new ComplexCustomAttributeService();
            var shape = new Element { Id = Guid.NewGuid(), Type = "subProcess" };
            var document = new Element { Id = Guid.NewGuid(), Type = "knowledgeStructureDocument" };
            // The shape is given KWOBJ in customSolmandocumentnodesids first, as if the document
            // had been linked before.
            service.SymbioToSolManAttachNewValue(shape, document, "customSolmandocumentnodesids", "KWOBJ");
            // The document's docNodeId lists DOC1 and KWOBJ separated by ';'.
            document.SetAttributeValue("docNodeId", 127, "DOC1;KWOBJ");

            Assert.True(service.SolManToSymbioHandleDiagramElement(shape, document));
            // Split on ';' without empty entries, the shape's list must still hold a single id, so
            // the link was not made twice.
            Assert.Single(shape.GetAttributeValue<string>("customSolmandocumentnodesids", 127).Split(';', StringSplitOptions.RemoveEmptyEntries));
        }

        /// <summary>
        /// Each row gives a SolMan node type, the legacy and last-folder flags, and the expected
        /// element and group types; e.g. FOLDER maps to subCategory, or to mainProcess when it is
        /// the last folder, and REF_PROCSTEP maps to nothing.
        /// </summary>
        [Theory]
        [InlineData("FOLDER", false, false, "subCategory", "FOLDERGRP")]
        [InlineData("FOLDER", false, true, "mainProcess", "FOLDERGRP")]
        [InlineData("SCN", false, false, "mainProcess", "PROCGRP")]
        [InlineData("PROC", false, false, "mainProcess", "DIAGRAMGRP")]
        [InlineData("PROC", true, false, "subProcess", "DIAGRAMGRP")]
        [InlineData("PROCDIA", false, false, "subProcess", null)]
        [InlineData("COLLABDIA", true, false, "subProcess", null)]
        [InlineData("REF_PROCSTEP", false, false, null, null)]
        public void GetElementAndGroupType_MapsSolManNodeTypes(string nodeType, bool legacy, bool lastFolder, string elementType, string groupType)
        {
            // GetElementAndGroupType is private, so it is found by reflection on the instance.
            var method = typeof(SolManStructureExportBL).GetMethod("GetElementAndGroupType", BindingFlags.NonPublic | BindingFlags.Instance);
            // All five constructor arguments are null; only the mapping method is invoked.
            var bl = new SolManStructureExportBL(null, null, null, null, null);

            // Invoke returns the value tuple boxed as object, so it is cast back before the
            // compare.
            Assert.Equal((elementType, groupType), ((string, string))method.Invoke(bl, new object[] { nodeType, legacy, lastFolder }));
        }

        /// <summary>
        /// A diagram of PROC2 whose one step is a sub process in the lane of ROLE1 that refers to
        /// the best practice task PS1 and, by default, to the diagram DIA1.
        /// </summary>
        private const string BillingGraphic = @"{'graphic':{'diagrams':[{'attributes':{'id':'DIA2','gid':'G-DIA2','name':'Billing','type':'PROC','subtype':'ROLE','orientation':'HORZ'},
            'entities':[{'id':'PROC2','gid':'G-PROC2','type':'POOL','parent_id':'G-DIA2','layout':{'concept':'Pool','category':0}},
              {'id':'LANE2','gid':'G-LANE2','type':'LANE','parent_id':'PROC2','layout':{'concept':'Lane','category':0},'name':'T-LANE2','ref_id':'ROLE1'},
              {'id':'EV21','gid':'G-EV21','type':'EVENT','parent_id':'LANE2','layout':{'concept':'StartEvent','category':0},'name':'T-EV21'},
              {'id':'SP21','gid':'G-SP21','type':'SUBPROCESS','parent_id':'LANE2','ref_id':'PS1','layout':{'concept':'Task','category':0,'is_collection':'X'},'name':'T-SP21'},
              {'id':'REF21','gid':'REF21','type':'REFERENCE','layout':{'concept':'Reference','category':0},
               'data':""<?xml version='1.0'encoding='utf-16'?><asx:abap xmlns:asx='http://www.sap.com/abapxml' version='1.0'><asx:values><CONTEXT><DIAGRAM_UID>DIA1</DIAGRAM_UID><IS_DEFAULT>X</IS_DEFAULT></CONTEXT></asx:values></asx:abap>""},
              {'id':'EV22','gid':'G-EV22','type':'EVENT','parent_id':'LANE2','layout':{'concept':'EndEvent','category':0},'name':'T-EV22'}],
            'links':[{'id':'L21','source_id':'G-EV21','target_id':'G-SP21','type':'S'},{'id':'L22','source_id':'G-SP21','target_id':'G-EV22','type':'S'}],
            'texts':[{'id':'T-LANE2','text':'Billing Clerk'},{'id':'T-EV21','text':'Order delivered'},{'id':'T-SP21','text':'Sales Order Processing'},{'id':'T-EV22','text':'Invoice sent'}],
            'collections':[{'id':'G-SP21','coll_id':'REF21'}]}]}}";

        /// <summary>
        /// The scope is sent as the form field SelectedScope; an empty string stands for no
        /// selection.
        /// </summary>
        private Task<HttpResponseMessage> PostScopeAsync(string page, string scope) =>
            _fixture.Service.PostAsync(page, new FormUrlEncodedContent(new Dictionary<string, string> { ["SelectedScope"] = scope }));

        /// <summary>
        /// Posts the scope on the page, waits until the sync has stored its result, and checks that
        /// the page shows it.
        /// </summary>
        private async Task SyncAsync(Guid tenant, string page, string scope, string scopeName)
        {
            var resultKey = "lastSyncInfoScope_" + tenant;
            // Removing the last result first means only this run's result ends the wait below.
            await _fixture.ConfigStore.RemoveAsync(resultKey);
            Assert.Equal(HttpStatusCode.Accepted, (await PostScopeAsync(page, scope)).StatusCode);

            // The result key fills once the run behind the Accepted answer has finished, so the
            // store is polled rather than the page.
            await ServiceFixture.WaitForAsync(async () => !string.IsNullOrEmpty(await _fixture.ConfigStore.GetAsync(resultKey)));
            Assert.StartsWith($"Synchronization of the scope {scopeName} finished with success", await _fixture.ConfigStore.GetAsync(resultKey));
            Assert.Contains($"Synchronization of the scope {scopeName} finished with success", await _fixture.Service.GetStringAsync(page));
        }

        /// <summary>A new category under the platform's process house.</summary>
        private async Task<string> NewCategoryAsync()
        {
            // The Processes tree must have exactly one top element, the process house, to hang the
            // category under.
            var processHouse = (await _fixture.PlatformGetAsync("/api/facets/Processes/tree/elements"))["elements"].Single();
            // The body names the house by id with one new subCategory child called "Own processes"
            // under the "1033" key.
            var body = $"{{\"elements\":[{{\"id\":\"{processHouse["id"]}\",\"children\":[{{\"type\":\"subCategory\",\"attributes\":{{\"name\":{{\"1033\":\"Own processes\"}}}}}}]}}]}}";
            using var client = _fixture.Platform();
            var answer = await client.PostAsync("/api/facets/Processes/tree/elements", new StringContent(body, Encoding.UTF8, "application/json"));
            // The new category is taken as the last child of the house in the answer.
            return (string)JObject.Parse(await answer.Content.ReadAsStringAsync())["elements"][0]["children"].Last()["id"];
        }

        /// <summary>
        /// Takes an object so Guids, strings and JToken ids all go straight into the URL.
        /// </summary>
        private async Task<JToken> ElementAsync(object id) =>
            (await _fixture.PlatformGetAsync($"/api/facets/Processes/Detail/elements/{id}"))["elements"].Single();

        /// <summary>The child of the element that holds the SolMan id.</summary>
        private async Task<JToken> ChildAsync(JToken parent, string solManId)
        {
            // SingleOrDefault throws when two children share the SolMan id; a missing child fails
            // the assert with a message naming the parent.
            var child = parent["children"].SingleOrDefault(x => Attribute(x, "customSolmanid") == solManId);
            Assert.True(child != null, $"{Attribute(parent, "name")} has no child {solManId}.");
            return await ElementAsync(child["id"]);
        }

        /// <summary>
        /// Diagram content is read by the diagram's versionId, not its id, and answers its shapes
        /// as an array.
        /// </summary>
        private async Task<JToken[]> ContentAsync(JToken diagram) =>
            (await _fixture.PlatformGetAsync($"/api/facets/Processes/Detail/elements/{diagram["versionId"]}/content"))["elements"].ToArray();

        /// <summary>The attribute's value in its first language.</summary>
        private static string Attribute(JToken element, string name) =>
            (string)(element["attributes"]?[name] as JObject)?.Properties().FirstOrDefault()?.Value;
    }
}
