/*
 * Checks the connector's external-system jobs end to end through the shared service fixture.
 * Linking a tenant stores its settings in the config store under keys ending in the tenant id, an
 * update rewrites the branch, and an unlink removes them. Other tests cover four further cases: a
 * link without a branch is answered with an error object and stores nothing; the link, update and
 * token handlers report Error when their store is opened read-only; /solutions and /branches turn
 * a manual event's external system into selection values; and /api/values answers its two values.
 * Each test makes a fresh tenant Guid, so tests sharing the fixture's store do not see each
 * other's keys.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json.Linq;
using SapSolManConnector;
using SapSolManConnector.EventHandlers;
using Symbio.Service.Core.ConfigStore;
using Symbio.Service.Core.ConfigStore.SqlServer;
using Symbio.Service.Core.Connector;
using Symbio.Service.Core.Events;
using Symbio.Service.Core.Serialization;
using Xunit;

namespace SolManConnector.Tests
{
    /// <summary>
    /// The jobs of the external system: linked, updated, unlinked, and the SolMan drop-downs.
    /// </summary>
    [Collection("service")]
    public class ExternalSystemTests
    {
        /// <summary>
        /// Shared by every class in the "service" collection, so its config store and service
        /// client are common to all of them, and tests keep apart by tenant id rather than by
        /// fixture.
        /// </summary>
        private readonly ServiceFixture _fixture;

        public ExternalSystemTests(ServiceFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public async Task LinkUpdateUnlink_StoreRewriteAndRemoveTheTenantSettings()
        {
            // A new Guid gives key names that no other test has written, so reads below see only
            // what this test stored.
            var tenant = Guid.NewGuid();
            var store = _fixture.ConfigStore;

            Assert.Equal(HttpStatusCode.OK, (await _fixture.LinkAsync(tenant)).StatusCode);
            Assert.Equal("BR_DEV", await store.GetAsync("branchId_" + tenant));
            Assert.Equal(_fixture.SolManUrl, await store.GetAsync("solmanUrl_" + tenant));
            // The stored password must differ from the clear text "Welcome1" yet decrypt back to
            // it, so the test checks both that it is held encrypted and that PasswordUtility
            // reverses it.
            var password = await store.GetAsync("password_" + tenant);
            Assert.NotEqual("Welcome1", password);
            Assert.Equal("Welcome1", PasswordUtility.Decrypt(password));

            // The update carries an external system with branch BR_PROD instead of BR_DEV, and
            // only the branchId key is checked afterwards.
            var updated = _fixture.Event("externalSystemUpdated", tenant, _fixture.ExternalSystem("BR_PROD"));
            Assert.Equal(HttpStatusCode.OK, (await _fixture.PostEventAsync(updated)).StatusCode);
            Assert.Equal("BR_PROD", await store.GetAsync("branchId_" + tenant));

            // The unlink payload only needs storage.id set to the tenant; the doubled braces are
            // escapes of the interpolated string, not JSON.
            var unlinked = _fixture.Event("externalSystemUnlinked", tenant, $"{{\"storage\":{{\"id\":\"{tenant}\"}}}}");
            Assert.Equal(HttpStatusCode.OK, (await _fixture.PostEventAsync(unlinked)).StatusCode);
            Assert.False(await store.ExistsAsync("solutionId_" + tenant));
            Assert.False(await store.ExistsAsync("password_" + tenant));
            // The same unlink is posted a second time after its keys are gone and must still
            // answer OK, so a repeated unlink is not an error.
            Assert.Equal(HttpStatusCode.OK, (await _fixture.PostEventAsync(unlinked)).StatusCode);
        }

        [Fact]
        public async Task Link_WithoutBranch_AnswersErrorAndStoresNothing()
        {
            var tenant = Guid.NewGuid();

            // An empty branch is what makes the mandatory-field check fail.
            var response = await _fixture.LinkAsync(tenant, branch: "");

            Assert.False(response.IsSuccessStatusCode);
            var result = JObject.Parse(await response.Content.ReadAsStringAsync());
            Assert.Equal("Error", (string)result["type"]);
            Assert.Contains("Mandatory fields are not maintained", (string)result["message"]);
            // solutionId_ is the key probed to show that the failed link left nothing behind.
            Assert.False(await _fixture.ConfigStore.ExistsAsync("solutionId_" + tenant));
        }

        [Fact]
        public void LinkUpdateAndToken_WhenTheConfigStoreRefusesWrites_AnswerError()
        {
            var tenant = Guid.NewGuid();
            // A database file in the temp folder, named by the tenant without dashes, gives this
            // test a store of its own that no other test opens.
            var file = Path.Combine(Path.GetTempPath(), $"solman-connector-{tenant:N}.db");
            var headers = new Dictionary<string, StringValues>();
            // The events are built from JSON and handed to the handlers directly, without going
            // through the HTTP service.
            var linked = (ExternalSystemEvent)EventDeserializer.FromJson(_fixture.LinkedEvent(tenant));
            var updated = (ExternalSystemUpdatedEvent)EventDeserializer.FromJson(_fixture.Event("externalSystemUpdated", tenant, _fixture.ExternalSystem("BR_PROD")));
            var token = (TokenCreatedEvent)EventDeserializer.FromJson(_fixture.TokenCreatedEvent(tenant));
            // A first link through a writable connection creates the file and its content, so the
            // read-only connection opened next finds an existing store.
            Assert.Equal(OperationResult.OperationResultType.Success, new LinkedEventHandler(Store("Data Source=" + file)).HandleEvent(linked, headers).Type);

            // Same file in read-only mode: every handler below must turn the refused write into an
            // Error result.
            var readOnly = Store($"Data Source={file};Mode=ReadOnly");

            Assert.Equal(OperationResult.OperationResultType.Error, new LinkedEventHandler(readOnly).HandleEvent(linked, headers).Type);
            Assert.Equal(OperationResult.OperationResultType.Error, new UpdatedEventHandler(readOnly).HandleEvent(updated, headers).Type);
            // The token handler needs further services from the fixture's container;
            // ActivatorUtilities resolves those and uses readOnly as the explicitly given store
            // argument.
            Assert.Equal(OperationResult.OperationResultType.Error,
                ActivatorUtilities.CreateInstance<TokenCreatedEventHandler>(_fixture.Services, readOnly).HandleEvent(token, headers).Type);
        }

        [Fact]
        public async Task SolutionsAndBranches_AnswerSolManSelectionValues()
        {
            // A manual event whose elements array holds one external system serves as the body for
            // both endpoints.
            var body = _fixture.Event("eventManual", Guid.NewGuid(), $"{{\"elements\":[{_fixture.ExternalSystem()}]}}");

            var solutions = JArray.Parse(await Post("/solutions", body));
            var branches = JArray.Parse(await Post("/branches", body));

            Assert.Equal("SOL1", (string)solutions.Single()["value"]);
            // Branches are expected in the order BR_DEV, BR_PROD, while /solutions answers a
            // single entry.
            Assert.Equal(new[] { "BR_DEV", "BR_PROD" }, branches.Select(x => (string)x["value"]));
            // With an empty elements array, /solutions answers the JSON empty string "" instead of
            // an array.
            Assert.Equal("\"\"", await Post("/solutions", _fixture.Event("eventManual", Guid.NewGuid(), "{\"elements\":[]}")));
        }

        [Fact]
        public async Task Values_AnswersItsTwoValues()
        {
            Assert.Equal("[\"value1\",\"value2\"]", await _fixture.Service.GetStringAsync("/api/values"));
        }

        /// <summary>
        /// Builds an IConfigStore on the given connection string, with "ConfigStore" as the second
        /// argument.
        /// </summary>
        private static IConfigStore Store(string connection) =>
            new ConfigStoreOptions().UseSqlServerStorage(connection, "ConfigStore").StorageFactory();

        /// <summary>
        /// Returns the response body whatever the status code, so callers parse whatever the
        /// service answered.
        /// </summary>
        private async Task<string> Post(string path, string json)
        {
            var response = await _fixture.Service.PostAsync(path, new StringContent(json, Encoding.UTF8, "application/json"));
            return await response.Content.ReadAsStringAsync();
        }
    }
}
