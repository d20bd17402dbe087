/*
 * Integration tests for token-created handling, run against the shared "service" fixture. A linked
 * tenant must have its token, URL and root ids stored, and the platform must hold the
 * logicalComponentGroup stereotype and group LCG1. An unknown tenant must get an Error reply, with
 * stereotypes left unchanged.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SolManConnector.Tests
{
    [Collection("service")]
    public class TokenCreatedTests
    {
        private readonly ServiceFixture _fixture;

        public TokenCreatedTests(ServiceFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public async Task TokenCreated_StoresRootIdsAndInsertsStereotypesAndLogicalComponentGroups()
        {
            var tenant = await _fixture.LinkedTenantAsync();
            var store = _fixture.ConfigStore;

            Assert.Equal(ServiceFixture.PlatformToken, await store.GetAsync("token_" + tenant));
            Assert.Equal(_fixture.PlatformUrl, await store.GetAsync("symbioUrl_" + tenant));
            // Each root type is stored under "<TYPE>_<tenant>", and passing the type as the
            // message makes a failure name the missing key.
            foreach (var type in new[] { "ROOT", "ROOTGRP", "E2EROOT", "LIBROOT", "LIBROOTGRP", "LIBPROCSTEPROOT", "LIBPROCSTEPACHFOLDERGRP" })
                Assert.False(string.IsNullOrEmpty(await store.GetAsync(type + "_" + tenant)), type);
            Assert.False(string.IsNullOrEmpty(await store.GetAsync("DEFAULT_PROCESS_STEP_ORIGINAL_" + tenant)));
            Assert.False(string.IsNullOrEmpty(await store.GetAsync("systemsRoot_" + tenant)));

            var stereotypes = await _fixture.PlatformGetAsync("/api/v1/stereotypes");
            Assert.Contains(stereotypes["values"], x => (string)x["externalId"] == "logicalComponentGroup");
            // The filter is URL-escaped because it holds spaces and quotes, and Assert.Single
            // fails on a duplicate insert as well as on none.
            var groups = await _fixture.PlatformGetAsync("/api/facets/it/Detail/elements?filter=" + Uri.EscapeDataString("id -eq 'LCG1'"));
            Assert.Single((JArray)groups["elements"], x => (string)x["stereotype"] == "logicalComponentGroup");
        }

        [Fact]
        public async Task TokenCreated_ForTenantNeverLinked_AnswersErrorNamingTheTenant()
        {
            // A fresh Guid makes sure the fixture never linked this tenant.
            var tenant = Guid.NewGuid();
            var before = await _fixture.PlatformGetAsync("/api/v1/stereotypes");

            var response = await _fixture.TokenCreatedAsync(tenant);

            Assert.False(response.IsSuccessStatusCode);
            var result = JObject.Parse(await response.Content.ReadAsStringAsync());
            Assert.Equal("Error", (string)result["type"]);
            Assert.Contains(tenant.ToString(), (string)result["message"]);
            // Comparing the serialized stereotype list before and after shows that the failed call
            // inserted nothing.
            Assert.Equal(before.ToString(), (await _fixture.PlatformGetAsync("/api/v1/stereotypes")).ToString());
        }
    }
}
