// Stand-in for SAP Solution Manager (SolMan): serves the OData routes of ISapSolManApi from memory,
// seeded from the data file (solman-data.json). Binds to loopback; the port comes from Urls in
// appsettings.json or from --urls.
var builder = WebApplication.CreateBuilder(new WebApplicationOptions
{
    Args = args,
    ContentRootPath = AppContext.BaseDirectory
});
var app = builder.Build();

var dataFile = Path.Combine(app.Environment.ContentRootPath, app.Configuration["DataFile"] ?? "solman-data.json");
var store = SolManStore.Load(dataFile);

app.Run(store.HandleAsync);
app.Run();
