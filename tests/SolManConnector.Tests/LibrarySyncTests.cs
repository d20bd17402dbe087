/*
 * Tests the library sync against the running service and platform. SyncAsync starts a sync on
 * /libraries/{tenant} and polls the page for its success text, and ElementsAsync reads every
 * version of the elements of a facet with a given SolMan id. Tests import extra nodes into SolMan
 * through the fixture, sync, and then check four cases: each library element has exactly one
 * released version with its relations; a changed step gets a second version while the first
 * expires; unusual executables are still synced with names of 1 to 81 characters; and the
 * global-elements event works. Another test releases a new version directly through SymbioRestBL,
 * and a last one shows the failure text for a tenant not linked. Ids built from a random suffix
 * keep imported nodes apart between tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using SolManConnector.SapSolManBL;
using SolManConnector.SymbioServiceBL;
using Symbio.Service.Core.Data;
using Xunit;

namespace SolManConnector.Tests
{
    /// <summary>
    /// The library sync: the page /libraries/{tenant} and the manual element event.
    /// </summary>
    [Collection("service")]
    public class LibrarySyncTests
    {
        /// <summary>
        /// SyncAsync waits until the page shows exactly this text.
        /// </summary>
        private const string Success = "Synchronization of library elements finished with success.";

        /// <summary>The library elements of the SolMan stand-in's data, by facet.</summary>
        private static readonly (string Facet, string Id)[] LibraryElements =
        {
            ("it", "LCG1"), ("it", "EXEC1"), ("it", "EXEC2"), ("it", "EXEC3"),
            ("bestPracticeTasks", "PS1"), ("bestPracticeTasks", "PS2"), ("bestPracticeTasks", "PS3"), ("Roles", "ROLE1")
        };

        private readonly ServiceFixture _fixture;

        public LibrarySyncTests(ServiceFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public async Task LibraryPage_SyncsEveryLibraryElementReleasedWithItsRelated()
        {
            var tenant = await _fixture.LinkedTenantAsync();

            await SyncAsync(tenant);

            foreach (var (facet, id) in LibraryElements)
                Assert.Single(await ElementsAsync(facet, id), x => (string)x["state"] == "released");
            var step = (await ElementsAsync("bestPracticeTasks", "PS1")).Single(x => (string)x["state"] == "released");
            // Step PS1 must be related to exactly one transaction EXEC1 and one system LCG1, read
            // from the "127" key of each related element's id attribute.
            Assert.Equal("EXEC1", (string)step["related"]["transactions"].Single()["attributes"]["id"]["127"]);
            Assert.Equal("LCG1", (string)step["related"]["systems"].Single()["attributes"]["id"]["127"]);
            // The document is found by its customSolmandocumentid DOC1, and the step must link
            // that same platform element as a non-local guideline.
            var document = (JArray)(await _fixture.PlatformGetAsync("/api/facets/knowledge/Detail/elements?filter=" + Uri.EscapeDataString("customSolmandocumentid -eq 'DOC1'")))["elements"];
            Assert.Equal("released", (string)document.Single()["state"]);
            Assert.Equal((string)document.Single()["id"], (string)step["related"]["nonLocalGuidelines"].Single()["id"]);
        }

        [Fact]
        public async Task ChangedInSolMan_GetsNewReleasedVersionAndOldExpires_OthersAreNotDuplicated()
        {
            var tenant = await _fixture.LinkedTenantAsync();
            // A random suffix keeps this step apart from other tests: "PSX" plus the first eight
            // hex digits of a Guid in upper case.
            var step = "PSX" + Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant();
            // The step is imported with a structure entry placing it under LIBPSFOLDERGRP; the
            // graphic argument is null.
            await _fixture.ImportToSolManAsync(ProcessStep(step, "Post Goods Issue " + step), new JObject { ["parent_occ"] = "LIBPSFOLDERGRP", ["children"] = new JArray(step) }, null);
            await SyncAsync(tenant);

            // The second import passes only the node with a changed description and no structure,
            // so the step is the same node with a new name.
            await _fixture.ImportToSolManAsync(ProcessStep(step, "Post Goods Issue (changed) " + step), null, null);
            await SyncAsync(tenant);

            var versions = await ElementsAsync("bestPracticeTasks", step);
            // Exactly two versions must exist: 1.0 from the first sync and 2.0 from the second.
            Assert.Equal(2, versions.Count);
            var old = versions.Single(x => (string)x["attributes"]["version"]["127"] == "1.0");
            var changed = versions.Single(x => (string)x["attributes"]["version"]["127"] == "2.0");
            Assert.Equal("expired", (string)old["state"]);
            Assert.Equal("released", (string)changed["state"]);
            // Both versions share one element id and differ only as versions.
            Assert.Equal((string)old["id"], (string)changed["id"]);
            Assert.Equal("Post Goods Issue (changed) " + step, (string)changed["attributes"]["name"]["1033"]);
            // The repeated sync must not give any other library element a second version that has
            // not expired.
            foreach (var (facet, id) in LibraryElements)
                Assert.Single(await ElementsAsync(facet, id), x => (string)x["state"] != "expired");
        }

        [Fact]
        public async Task Executables_WithLongNameOrObjectOrWithoutObject_AreSyncedAndDoNotStopTheirGroup()
        {
            var tenant = await _fixture.LinkedTenantAsync();
            var key = Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant();
            // Each node id gets its own prefix with the same key, e.g. EXF and EXG for the folder
            // and group.
            var (folder, group, url, fiori, noObject, added) = ("EXF" + key, "EXG" + key, "EXU" + key, "EXI" + key, "EXN" + key, "EXA" + key);
            // A weblink with a URL of over 90 characters, a Fiori executable with a description of
            // over 90 characters and a semantic object, and a transaction with only "_DESCRIPTION"
            // and no object are placed in one group under a folder beneath LIBEXECROOTGRP.
            await _fixture.ImportToSolManAsync(new JArray(
                    ServiceFixture.Node(folder, "LIBEXECACH", ("DESCRIPTION", "Reports")), ServiceFixture.Node(group, "LIBEXECGRP", ("DESCRIPTION", "Executables")),
                    ServiceFixture.Node(url, "WEBLINKLOGCOMP", ("DESCRIPTION", "Intranet"), ("WEBLINKKEY", "https://intranet.example/" + new string('p', 90))),
                    ServiceFixture.Node(fiori, "EXECFIORILOGCOMP", ("DESCRIPTION", "[Sales] " + new string('d', 90)), ("FIORI_SEMANTIC_OBJECT", "SalesOrder")),
                    ServiceFixture.Node(noObject, "EXECTRANLOGCOMP", ("_DESCRIPTION", "Sales report"))),
                new JArray(ServiceFixture.Children("LIBEXECROOTGRP", folder), ServiceFixture.Children(folder, group), ServiceFixture.Children(group, url, fiori, noObject)), null);
            await SyncAsync(tenant);

            // A plain transaction added later to the same group shows that the odd executables
            // synced before did not stop their group.
            await _fixture.ImportToSolManAsync(new JArray(ServiceFixture.Node(added, "EXECTRANLOGCOMP", ("TRANID", "VA05"))), new JArray(ServiceFixture.Children(group, added)), null);
            await SyncAsync(tenant);

            foreach (var id in new[] { url, fiori, noObject, added })
            {
                var executable = Assert.Single(await ElementsAsync("it", id), x => (string)x["state"] == "released");
                // Each name must be 1 to 81 characters long, although two of the descriptions are
                // over 90.
                Assert.InRange(((string)executable["attributes"]["name"]["1033"]).Length, 1, 81);
            }
        }

        [Fact]
        public async Task ManualEvent_GlobalElementsSync_SyncsTheLibraryAndKeepsStereotypeNamesInTheDataCulture()
        {
            var tenant = await _fixture.LinkedTenantAsync();
            var role = "ROLEX" + Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant();
            // Only a graphic with one role is imported; no nodes and no structure.
            await _fixture.ImportToSolManAsync(null, null, new JObject { ["graphic"] = new JObject { ["roles"] = new JArray(new JObject { ["id"] = role, ["name"] = "Role " + role }) } });

            // The two extra arguments select the SolManAction SolManToSymbioGlobalElementsSync for
            // the manual event.
            var response = await _fixture.PostEventAsync(_fixture.Event("eventManual", tenant, "{\"elements\":[]}"), "SolManAction", "SolManToSymbioGlobalElementsSync");

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // The event is answered OK first, so the test then polls until the new role shows up
            // released.
            await ServiceFixture.WaitForAsync(async () => (await ElementsAsync("Roles", role)).Any(x => (string)x["state"] == "released"));
            var stereotypes = await _fixture.PlatformGetAsync("/api/v1/stereotypes");
            var roleStereotype = stereotypes["values"].Single(x => (string)x["externalId"] == "sapRole");
            // The stereotype sapRole must keep its name "SAP Role" under the "1033" key after the
            // sync.
            Assert.Equal("SAP Role", (string)roleStereotype["names"]["1033"]);
        }

        [Fact]
        public async Task ReleaseOfANewVersion_OfAnElementGivenByItsIdOnly_FindsTheElementsTransition()
        {
            // This test talks to the platform directly through SymbioRestBL with the fixture's URL
            // and token, without the connector service.
            var system = new ExternalSystemDataSolMan { SymbioApiUrl = _fixture.PlatformUrl, SymbioToken = ServiceFixture.PlatformToken };
            var bl = new SymbioRestBL();
            // Creates a bare role in Roles/Detail and takes the single element answered back.
            var role = (await bl.CreateOrUpdateElementAsync(new ElementCollection(new List<Element> { new Element { Type = "role" } }),
                system.SymbioApiUrl, system.SymbioToken, "Roles", "Detail", new List<int>())).Elements.Single();
            Assert.True(await bl.ChangeElementStateAsync("released", role, system));
            // After release, a new version of the role is made from its version id.
            await bl.CreateNewVersionAsync(role.VersionId.ToString(), system.SymbioApiUrl, system.SymbioToken);

            // The element as read before its new version: released, and without a version id.
            var element = new Element { Id = role.Id, Type = "role" };
            // The element carries the released state but no VersionId, so ChangeElementStateAsync
            // must find the element's transition from its Id alone.
            element.SetAttributeValue("state1", 127, "released");
            Assert.True(await bl.ChangeElementStateAsync("released", element, system));
            // Read back by id, the element must still be released.
            Assert.Equal("released", (string)(await _fixture.PlatformGetAsync($"/api/facets/Roles/Detail/elements/{role.Id}"))["elements"].Single()["state"]);
        }

        [Fact]
        public async Task LibraryPage_ForTenantNotLinked_ShowsSyncFailed()
        {
            var tenant = Guid.NewGuid();

            var response = await _fixture.Service.PostAsync($"/libraries/{tenant}", null);

            // The page answers Accepted before the sync runs, so the failure only shows later on
            // the page.
            Assert.Equal(HttpStatusCode.Accepted, response.StatusCode);
            await ServiceFixture.WaitForAsync(async () =>
                (await _fixture.Service.GetStringAsync($"/libraries/{tenant}")).Contains("Synchronization of library elements failed"));
        }

        /// <summary>
        /// Starts the sync on the page and waits until the page shows its success; the last
        /// result is removed first, so a former run's text does not count.
        /// </summary>
        private async Task SyncAsync(Guid tenant)
        {
            await _fixture.ConfigStore.RemoveAsync("lastSyncInfoLibrary_" + tenant);
            Assert.Equal(HttpStatusCode.Accepted, (await _fixture.Service.PostAsync($"/libraries/{tenant}", null)).StatusCode);
            // WaitForAsync polls the condition until it holds.
            await ServiceFixture.WaitForAsync(async () => (await _fixture.Service.GetStringAsync($"/libraries/{tenant}")).Contains(Success));
        }

        /// <summary>Every version of the platform's elements of a facet with the given SolMan id.</summary>
        private async Task<JArray> ElementsAsync(string facet, string id)
        {
            // Filters on the platform's id attribute, which holds the SolMan id; the filter
            // expression is escaped as a query value.
            var answer = await _fixture.PlatformGetAsync($"/api/facets/{facet}/Detail/elements?filter=" + Uri.EscapeDataString($"id -eq '{id}'"));
            return (JArray)answer["elements"];
        }

        /// <summary>
        /// Builds a PROCSTEP node whose DESCRIPTION in language "E" holds the name, the form
        /// ImportToSolManAsync takes for nodes.
        /// </summary>
        private static JObject ProcessStep(string id, string name) => new JObject
        {
            ["occ_id"] = id,
            ["obj_type"] = "PROCSTEP",
            ["attributes"] = new JArray(new JObject { ["attr_type"] = "DESCRIPTION", ["lang"] = "E", ["values"] = new JArray(name) })
        };
    }
}
