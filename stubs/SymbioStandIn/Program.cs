// Stand-in for the process repository platform: serves the routes of ISymbioApi and
// IStereotypesApiV1 (stubs/Symbio.Service.Core) in memory, to requests with a known token.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Symbio.Service.Core.Data;
using Symbio.Service.Core.Serialization;
using SymbioStandIn;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var settings = app.Configuration;
var cultures = settings.GetSection("MandatoryCultures").Get<int[]>();
var store = new ElementStore();

// The facets' tree roots, the token proxy the connector works with, and the SolMan user.
store.AddRoot("Processes", "processHouse", "Process house", cultures);
store.AddRoot("Roles", "RoleContainer", "Roles", cultures);
store.AddRoot("it", "buildingBlock", "IT", cultures);
store.AddRoot("knowledge", "knowledgeStructureCategory", "Documents", cultures);
store.AddRoot("bestPracticeTasks", "bestPracticeTaskArchitecture", "Best practice tasks", cultures);
store.AddRoot("organization", "orgUnit", "Organization", cultures);
var tokenProxy = new Element { Type = "tokenProxy" };
tokenProxy.SetAttributeValue("id", settings["Token"]);
foreach (var lcid in cultures) tokenProxy.SetAttributeValue("name", lcid, "SolMan connector");
store.Write("automation", tokenProxy);
var user = new Element { Type = "user" };
user.SetAttributeValue("customSapuserid", settings["SapUserId"]);
user.SetAttributeValue("roleArchitect", true);
foreach (var lcid in cultures) user.SetAttributeValue("name", lcid, "SolMan user");
store.Write("users", user);

// Only requests with the token of a token-proxy element of the automation facet are answered.
app.Use(async (context, next) =>
{
    var header = context.Request.Headers.Authorization.ToString();
    var token = header.StartsWith("Bearer ", StringComparison.Ordinal) ? header.Substring(7) : null;
    bool known;
    lock (store.Lock)
    {
        known = token != null && store.List("automation", "Detail", null, null, null).Any(x => x.GetAttributeValue<string>("id") == token);
    }
    if (!known)
    {
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        return;
    }
    await next();
});

app.MapGet("/api/info", () => Json(new InfoModel
{
    MandatoryCultures = cultures.ToList(),
    DefaultDataCulture = settings.GetValue<int>("DefaultDataCulture")
}));

app.MapGet("/api/facets/{facet}/{view}/elements", (string facet, string view, HttpRequest request) =>
{
    lock (store.Lock)
    {
        List<Element> elements;
        try
        {
            elements = store.List(facet, view, request.Query["filter"], Number(request, "page"), Number(request, "pageSize"));
        }
        catch (ArgumentException e)
        {
            return Results.BadRequest(e.Message);
        }
        return Json(new ElementCollection(elements.Select(x => store.Answer<Element>(x, Select(request))).ToList()));
    }
});

// Elements are found by id or version id in any facet.
app.MapGet("/api/facets/{facet}/{view}/elements/{id}", (string id, HttpRequest request) =>
{
    lock (store.Lock)
    {
        var element = store.Find(id);
        var rootPath = string.Equals(request.Query["includeRootPath"], "true", StringComparison.OrdinalIgnoreCase);
        return Json(new ElementCollection(element == null ? new() : new() { store.Answer<Element>(element, Select(request), rootPath) }));
    }
});

app.MapGet("/api/facets/{facet}/{view}/elements/{id}/children", (string id) =>
{
    lock (store.Lock)
    {
        var element = store.Find(id);
        return Json(new ElementCollection(element == null ? new() : store.Children(element).Select(x => store.Answer<Element>(x)).ToList()));
    }
});

app.MapPost("/api/facets/{facet}/{view}/elements", async (string facet, HttpRequest request) =>
{
    var elements = await Read<ElementCollection>(request);
    lock (store.Lock)
    {
        var written = (elements?.Elements ?? new()).Where(x => x != null).Select(x => store.Write(facet, x)).ToList();
        return Json(new ElementCollection(written.Select(x => store.Answer<Element>(x)).ToList()));
    }
});

app.MapGet("/api/facets/{facet}/{view}/elements/{id}/content", (string id) =>
{
    lock (store.Lock)
    {
        var element = store.Find(id);
        return Json(new ElementCollection<Element<ElementContentProperties>> { Elements = element == null ? new() : store.Content(element) });
    }
});

app.MapPut("/api/facets/{facet}/elements/{id}/content", async (string facet, string id, HttpRequest request) =>
{
    var content = await Read<ContentModelCollection>(request);
    lock (store.Lock)
    {
        var element = store.Find(id);
        return element == null ? Results.NotFound() : Json(store.WriteContent(facet, element, content));
    }
});

app.MapPost("/api/elements/{id}/versions", (string id) =>
{
    lock (store.Lock)
    {
        var element = store.Find(id);
        return Json(new ElementCollection(element == null ? new() : new() { store.Answer<Element>(store.CreateVersion(element)) }));
    }
});

app.MapGet("/api/elements/{id}/transitions", (string id) =>
{
    lock (store.Lock)
    {
        var element = store.Find(id);
        return Json(new ModelCollection<TransitionModel> { Values = element == null ? new() : store.TransitionsOf(element) });
    }
});

// An element that cannot take the transition is answered as an empty collection.
app.MapPost("/api/elements/{id}/transitions/{transitionId}", (string id, string transitionId) =>
{
    lock (store.Lock)
    {
        var element = store.Find(id);
        var done = element != null && store.ExecuteTransition(element, transitionId);
        return Json(new ElementCollection(done ? new() { store.Answer<Element>(element) } : new()));
    }
});

app.MapGet("/api/v1/stereotypes", () =>
{
    lock (store.Lock)
    {
        return Json(new ModelCollection<StereotypeModel> { Values = store.Stereotypes.ToList() });
    }
});

app.MapPost("/api/v1/stereotypes", async (HttpRequest request) =>
{
    var stereotype = await Read<StereotypeModel>(request);
    lock (store.Lock)
    {
        return Json(store.WriteStereotype(stereotype));
    }
});

app.Run();

static IResult Json(object value) => Results.Content(JsonConvert.SerializeObject(value, SymbioJson.Settings), "application/json");

static async Task<T> Read<T>(HttpRequest request)
{
    using var reader = new StreamReader(request.Body);
    return JsonConvert.DeserializeObject<T>(await reader.ReadToEndAsync(), SymbioJson.Settings);
}

static int? Number(HttpRequest request, string name) => int.TryParse(request.Query[name], out var number) ? number : null;

static string[] Select(HttpRequest request)
{
    var select = request.Query["select"].ToString();
    return string.IsNullOrEmpty(select) ? null : select.Split(',');
}
