using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Symbio.Service.Core.ConfigStore;
using Xunit;

namespace SolManConnector.Tests
{
    /// <summary>
    /// Starts the two stand-ins (SolMan and the platform) on free loopback ports and the service as
    /// its Program builds it, with a config store file of its own.
    /// </summary>
    public sealed class ServiceFixture : IDisposable
    {
        public const string PlatformToken = "platform-token-1";
        private readonly Process _solMan;
        private Process _platform;
        private readonly WebApplicationFactory<SapSolManConnector.Program> _factory;

        public ServiceFixture()
        {
            Root = FindRoot();
            SolManUrl = StartStandIn("SolManStandIn", out _solMan);
            PlatformUrl = StartStandIn("SymbioStandIn", out _platform);

            var source = Path.Combine(Root, "src");
            // Set before the host is built so the service reads it at startup; a new GUID in the
            // file name gives each run an empty store in the temp folder.
            Environment.SetEnvironmentVariable("ConfigStoreConnection",
                "Data Source=" + Path.Combine(Path.GetTempPath(), $"solman-connector-{Guid.NewGuid():N}.db"));
            // Startup serves the Styles folder of the current directory, as when started from src/.
            Directory.SetCurrentDirectory(source);
            // The content root is pointed at src so the hosted service finds its files as it would
            // when started from there.
            _factory = new WebApplicationFactory<SapSolManConnector.Program>()
                .WithWebHostBuilder(builder => builder.UseContentRoot(source));
            // With redirects off, tests see redirect responses themselves instead of the page they
            // lead to.
            Service = _factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        }

        public string Root { get; }
        public string SolManUrl { get; }
        public string PlatformUrl { get; private set; }
        public HttpClient Service { get; }

        /// <summary>Starts a fresh platform stand-in in place of the current one.</summary>
        private void UseNewPlatform()
        {
            _platform.Kill(true);
            _platform.Dispose();
            // The new process gets a new free port, so events built after this carry the new URL
            // as their source.
            PlatformUrl = StartStandIn("SymbioStandIn", out _platform);
        }

        /// <summary>A client of the platform stand-in that carries its token.</summary>
        public HttpClient Platform()
        {
            // A new client on each call; callers own it and dispose it with using.
            var client = new HttpClient { BaseAddress = new Uri(PlatformUrl) };
            client.DefaultRequestHeaders.Add("Authorization", "Bearer " + PlatformToken);
            return client;
        }

        /// <summary>A client of the SolMan stand-in with the user of its data file.</summary>
        public HttpClient SolMan()
        {
            var client = new HttpClient { BaseAddress = new Uri(SolManUrl) };
            client.DefaultRequestHeaders.Add("Authorization",
                "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes("SMUSER:Welcome1")));
            return client;
        }

        /// <summary>
        /// Posts raw JSON to the service's /events route; header and value are optional and are
        /// sent only when header is not null, as in ("SolManAction", "SymbioToSolManSync").
        /// </summary>
        public Task<HttpResponseMessage> PostEventAsync(string json, string header = null, string value = null)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, "/events")
            {
                Content = new StringContent(json, Encoding.UTF8, "application/json")
            };
            if (header != null) request.Headers.Add(header, value);
            return Service.SendAsync(request);
        }

        /// <summary>The external system the platform links, with the SolMan stand-in's settings.</summary>
        public string ExternalSystem(string branch = "BR_DEV") =>
            "{\"id\":\"22222222-2222-2222-2222-222222222222\",\"type\":\"externalSystem\",\"attributes\":{" +
            $"\"customSolmanUrl\":{{\"127\":\"{SolManUrl.TrimEnd('/')}\"}},\"customSolmanSolution\":{{\"127\":\"SOL1\"}}," +
            $"\"customSolmanBranch\":{{\"127\":\"{branch}\"}},\"customSolmanUsername\":{{\"127\":\"SMUSER\"}}," +
            "\"customSolmanPassword\":{\"127\":\"Welcome1\"}}}";

        /// <summary>An event of the platform, in the form the SDK stand-in reads.</summary>
        public string Event(string type, Guid tenant, string data) =>
            $"{{\"type\":\"{type}\",\"source\":\"{PlatformUrl}\",\"sourceId\":\"{tenant}\",\"id\":\"{Guid.NewGuid()}\",\"data\":{data}}}";

        public string LinkedEvent(Guid tenant, string branch = "BR_DEV") =>
            Event("externalSystemLinked", tenant, $"{{\"storage\":{{\"id\":\"{tenant}\"}},\"externalSystem\":{ExternalSystem(branch)}}}");

        /// <summary>
        /// Gives the service PlatformToken for the tenant; without this event the service can link
        /// the tenant but cannot read the platform.
        /// </summary>
        public string TokenCreatedEvent(Guid tenant) =>
            Event("tokenCreated", tenant,
                $"{{\"storage\":{{\"id\":\"{tenant}\"}},\"authorizationToken\":{{\"type\":\"tokenProxy\",\"attributes\":{{\"id\":{{\"127\":\"{PlatformToken}\"}}}}}}}}");

        public Task<HttpResponseMessage> LinkAsync(Guid tenant, string branch = "BR_DEV") => PostEventAsync(LinkedEvent(tenant, branch));

        public Task<HttpResponseMessage> TokenCreatedAsync(Guid tenant) => PostEventAsync(TokenCreatedEvent(tenant));

        /// <summary>
        /// A tenant linked to the SolMan stand-in and given the token of a fresh platform stand-in,
        /// so the test sees nothing that earlier tests left on the platform.
        /// </summary>
        public async Task<Guid> LinkedTenantAsync(string branch = "BR_DEV")
        {
            // Must come before the events, because Event takes PlatformUrl as the event source and
            // the service reaches the platform at that address.
            UseNewPlatform();
            // A random tenant per call keeps config store keys such as lastSyncInfoScope_<tenant>
            // apart between tests.
            var tenant = Guid.NewGuid();
            (await LinkAsync(tenant, branch)).EnsureSuccessStatusCode();
            (await TokenCreatedAsync(tenant)).EnsureSuccessStatusCode();
            return tenant;
        }

        /// <summary>
        /// Changes the SolMan stand-in's branch content as the connector does: a CSRF token fetched
        /// with the session cookie, then the sectioned document put to BranchContentImporterSet.
        /// </summary>
        public async Task ImportToSolManAsync(JToken nodes, JToken relations, JObject graphic)
        {
            // Both requests go through this one client, so the session cookie set on the fetch is
            // sent again with the put.
            using var solMan = SolMan();
            // The GET with "X-CSRF-Token: Fetch" opens the session; the token comes back in the
            // response header of the same name.
            var fetch = new HttpRequestMessage(HttpMethod.Get, "/sap/opu/odata/sap/ProcessManagement/SolutionSet");
            fetch.Headers.Add("X-CSRF-Token", "Fetch");
            var session = await solMan.SendAsync(fetch);

            var sections = new JArray();
            // A single node is wrapped into a one-element array; each section's content is stored
            // as JSON text in a string, not as a nested object.
            if (nodes != null) sections.Add(new JObject { ["id"] = "NODES", ["content"] = (nodes as JArray ?? new JArray(nodes)).ToString() });
            if (relations != null) sections.Add(new JObject { ["id"] = "NODES-STRUCTURE", ["content"] = (relations as JArray ?? new JArray(relations)).ToString() });
            if (graphic != null) sections.Add(new JObject { ["id"] = "Graphic", ["content"] = graphic.ToString() });
            // The branch is fixed at BR_DEV, whatever branch the tenant was linked with.
            var put = new HttpRequestMessage(HttpMethod.Put, "/sap/opu/odata/sap/ProcessManagement/BranchContentImporterSet(BranchId='BR_DEV',ChangeDocumentId='')/$value")
            {
                Content = new StringContent(new JObject { ["sections"] = sections }.ToString(), Encoding.UTF8, "application/json")
            };
            // Single() throws when the fetch returned no token or more than one.
            put.Headers.Add("X-CSRF-Token", session.Headers.GetValues("X-CSRF-Token").Single());
            (await solMan.SendAsync(put)).EnsureSuccessStatusCode();
        }

        /// <summary>A SolMan node for ImportToSolManAsync, its attributes in no language.</summary>
        public static JObject Node(string id, string type, params (string Type, string Value)[] attributes) => new JObject
        {
            ["occ_id"] = id,
            ["obj_type"] = type,
            ["attributes"] = new JArray(attributes.Select(x => new JObject { ["attr_type"] = x.Type, ["lang"] = "", ["values"] = new JArray(x.Value) }))
        };

        /// <summary>A structure entry for ImportToSolManAsync: children added to the parent.</summary>
        public static JObject Children(string parent, params string[] children) =>
            new JObject { ["parent_occ"] = parent, ["children"] = new JArray(children) };

        public IServiceProvider Services => _factory.Services;

        /// <summary>
        /// Resolved from the host's own container, so tests read the same keys the service writes,
        /// such as lastSyncInfoSubProcess_&lt;id&gt;.
        /// </summary>
        public IConfigStore ConfigStore => Services.GetRequiredService<IConfigStore>();

        /// <summary>Reads a JSON answer of the platform stand-in.</summary>
        public async Task<JObject> PlatformGetAsync(string path)
        {
            using var client = Platform();
            // GetStringAsync throws on a non-success status, so a missing element fails the test
            // here.
            return JObject.Parse(await client.GetStringAsync(path));
        }

        /// <summary>Waits until the condition holds, at most the given seconds.</summary>
        public static async Task WaitForAsync(Func<Task<bool>> condition, int seconds = 120)
        {
            // The condition is checked before any delay, so one that already holds returns at
            // once.
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!await condition())
            {
                // The assert fails only once the deadline has passed with the condition still
                // false; with a 500 ms delay, a 30 s limit allows about 60 checks.
                Assert.True(DateTime.UtcNow < end, "The condition did not hold in time.");
                await Task.Delay(500);
            }
        }

        public void Dispose()
        {
            Service.Dispose();
            _factory.Dispose();
            foreach (var process in new[] { _solMan, _platform })
            {
                if (!process.HasExited) process.Kill(true);
                process.Dispose();
            }
        }

        private string StartStandIn(string name, out Process process)
        {
            var folder = Path.Combine(Root, "stubs", name);
            // As in Root/stubs/SolManStandIn/bin/Debug/net10.0/SolManStandIn.dll when the tests
            // were built in Debug.
            var dll = Path.Combine(folder, "bin", Configuration, "net10.0", name + ".dll");
            var url = $"http://127.0.0.1:{FreePort()}/";
            process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --urls {url}")
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            process.OutputDataReceived += (_, _) => { };
            process.ErrorDataReceived += (_, _) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            using var client = new HttpClient();
            for (var i = 0; i < 100; i++)
            {
                try
                {
                    client.GetAsync(url).Wait();
                    return url;
                }
                catch (AggregateException)
                {
                    Thread.Sleep(200);
                }
            }
            throw new InvalidOperationException($"The stand-in {name} did not start.");
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// BaseDirectory ends in a separator, as in .../bin/Debug/net10.0/, so it is trimmed first;
        /// Parent is then Debug rather than net10.0.
        /// </summary>
        private static string Configuration =>
            new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)).Parent.Name;

        private static string FindRoot()
        {
            var directory = new DirectoryInfo(AppContext.BaseDirectory);
            // Climbs from the test output folder toward the drive root; if the .sln file is never
            // found, Parent becomes null and the next FullName throws NullReferenceException.
            while (!File.Exists(Path.Combine(directory.FullName, "SolManConnector.sln")))
                directory = directory.Parent;
            return directory.FullName;
        }
    }

    /// <summary>
    /// Test classes marked [Collection("service")] share one ServiceFixture and do not run in
    /// parallel with each other.
    /// </summary>
    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }
}
