/*
 * Sets up the ASP.NET Core host for the SolMan connector. The constructor builds configuration
 * from JSON files, environment variables and, in Development, user secrets. ConfigureServices
 * registers the SQL Server config store, the Serilog logger, the connector's event handlers and
 * its business services. Configure builds the request pipeline and hooks log lines into the
 * application lifetime events. The constructor's Configuration is already built when
 * ConfigureServices reads connection settings from it.
 */
using System;
using System.IO;
using SapSolManConnector.EventHandlers;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.HttpsPolicy;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Serilog;
using Symbio.Service.Core.Connector;
using Symbio.Service.Core.ConfigStore;
using Symbio.Service.Core.ConfigStore.SqlServer;
using SolManConnector;

namespace SapSolManConnector
{
    /// <summary>
    /// Startup class.
    /// </summary>
    public class Startup
    {
        /// <param name="env">HostingEnvironment object.</param>
        public Startup(IWebHostEnvironment env)
        {
            // Later sources override earlier ones for the same key: a ConfigStoreConnection set as
            // an environment variable wins over both JSON files, and the environment-specific file
            // wins over appsettings.json, which must exist.
            IConfigurationBuilder builder = new ConfigurationBuilder()
                .SetBasePath(env.ContentRootPath)
                .AddJsonFile("appsettings.json", optional: false, reloadOnChange: true)
                .AddJsonFile($"appsettings.{env.EnvironmentName}.json", optional: true)
                .AddEnvironmentVariables();

            // User secrets are added last, so in Development they override every other source.
            if (env.IsDevelopment()) builder.AddUserSecrets<Startup>();

            Configuration = builder.Build();
        }

        /// <value>Property <c>Configuration</c> represents the application's configuration.</value>
        public IConfiguration Configuration { get; }

        /// <summary>
        /// This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
        /// </summary>
        public void Configure(IApplicationBuilder app, IWebHostEnvironment env, IHostApplicationLifetime applicationLifetime)
        {
            // Development shows detailed exception pages, while other environments send the HSTS
            // header instead.
            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
            }
            else
            {
                app.UseHsts();
            }

            // Request logging sits ahead of routing so it records requests handled by every
            // middleware after it.
            app.UseSerilogRequestLogging();
            app.UseHttpsRedirection();

            // Routing must come before UseEndpoints so that endpoints are matched before they run.
            app.UseRouting();

            app.UseEndpoints(endpoints =>
            {
                // Controllers use the default {controller=Home}/{action=Index}/{id?} pattern, and
                // Razor Pages are mapped alongside them.
                endpoints.MapDefaultControllerRoute();
                endpoints.MapRazorPages();
            });

            //custom styles
            // Serve custom style from Styles folder
            app.UseStaticFiles(new StaticFileOptions()
            {
                FileProvider = new PhysicalFileProvider(Path.Combine(Directory.GetCurrentDirectory(), @"Styles")),
                RequestPath = new PathString("/Styles")
            });

            //register callback method when application is going to shutdown
            applicationLifetime.ApplicationStopping.Register(OnShutdown);

            // Stopped fires after Stopping; like Started, each callback only writes a log line.
            applicationLifetime.ApplicationStopped.Register(OnAppStop);

            applicationLifetime.ApplicationStarted.Register(OnStart);
        }

        /// <summary>
        /// This method gets called by the runtime. Use this method to add services to the container.
        /// </summary>
        public void ConfigureServices(IServiceCollection services)
        {
            // The config store uses SQL Server with the connection string and table name read from
            // Configuration, and a missing key yields null here.
            services.AddConfigStore(x => x.UseSqlServerStorage(Configuration.GetValue<string>("ConfigStoreConnection"), 
                Configuration.GetValue<string>("ConfigStoreTableName")));

            // Assigning the static Log.Logger makes it the logger behind the Log.Information,
            // Log.Warning and Log.Error calls elsewhere, such as in the element event handler,
            // configured from the Serilog settings in Configuration.
            Log.Logger = new LoggerConfiguration()
                .ReadFrom.Configuration(Configuration)
                .CreateLogger();

            // Registers the five connector event handlers, ElementEventHandler among them, with
            // the connector service, passing the Razor Pages builder.
            services.AddConnectorService<LinkedEventHandler,UnlinkedEventHandler, UpdatedEventHandler, TokenCreatedEventHandler, ElementEventHandler>(services.AddRazorPages());
            // Controllers, views and pages all use Newtonsoft.Json for JSON serialization.
            services.AddControllers().AddNewtonsoftJson();
            services.AddControllersWithViews().AddNewtonsoftJson();
            services.AddRazorPages().AddNewtonsoftJson();
            // Antiforgery then adds no X-Frame-Options header to responses.
            services.AddAntiforgery(o => o.SuppressXFrameOptionsHeader = true);
            // Transient services get a new instance on each resolution; ISapBLFacade below is the
            // dependency ElementEventHandler receives.
            services.AddTransient<SolManConnector.SapSolManService.SapSerialization.ISapSerializer, SolManConnector.SapSolManService
            .SapSerialization.SapSerializer>();
            services.AddTransient<SolManConnector.SapSolManService.SapSolManServiceWrapper.ISapSolManServiceWrapper, SolManConnector.SapSolManService
                .SapSolManServiceWrapper.SapSolManServiceWrapper>();
            services.AddTransient<SolManConnector.SapSolManBL.Facade.ISapBLFacade, SolManConnector.SapSolManBL.Facade.SapBLFacade>();
            services.AddTransient<SolManConnector.SapSolManBL.ImportBL.ISolManImportBL, SolManConnector.SapSolManBL.ImportBL.SolManImportBL>();
            services.AddTransient<SolManConnector.SapSolManBL.RemovalBL.ISapRemovalBL, SolManConnector.SapSolManBL.RemovalBL.SapRemovalBL>();
            services.AddTransient<SolManConnector.SapSolManBL.Facade.ISapDiagramBL, SolManConnector.SapSolManBL.Facade.SapDiagramBL>();
            services.AddTransient<SolManConnector.SymbioServiceBL.ISymbioRestBL, SolManConnector.SymbioServiceBL.SymbioRestBL>();
            services.AddTransient<SolManConnector.SapSolManBL.CoronaBL.CoronaElementsFactory.ICoronaService, SolManConnector.SapSolManBL.CoronaBL.CoronaElementsFactory.CoronaService>();
            services.AddTransient<SolManConnector.SapSolManBL.Facade.DiagramElementsFactory.IDiagramElementFactory, SolManConnector.SapSolManBL.Facade.DiagramElementsFactory.DiagramElementFactory>();
            services.AddTransient<SolManConnector.SapSolManBL.ExportBL.ISolManStructureExportBL, SolManConnector.SapSolManBL.ExportBL.SolManStructureExportBL>();
            services.AddTransient<SolManConnector.SapSolManBL.ExportBL.ISolManDiagramExportBL, SolManConnector.SapSolManBL.ExportBL.SolManDiagramExportBL>();
            services.AddTransient<SolManConnector.SapSolManBL.ConsolidationBL.ISolManConsolidateBL, SolManConnector.SapSolManBL.ConsolidationBL.SolManConsolidateBL>();
            services.AddTransient<SolManConnector.SapSolManBL.ExportBL.LibraryExportBL.ISolManExportFacade, SolManConnector.SapSolManBL.ExportBL.LibraryExportBL.SolManExportFacade>();
            services.AddTransient<SolManConnector.SapSolManService.ISapSolmanApiService, SolManConnector.SapSolManService.SapSolManApiService>();
            // These two are singletons: one instance is shared by every consumer for the app's
            // lifetime.
            services.AddSingleton<SolManConnector.SolManServiceIndexer>();
            services.AddSingleton<SolManConnector.Utility.ComplexCustomAttributeService>();
            

            //call extension methods to register all types
            services.RegisterAllTypes<SolManConnector.SapSolManBL.ExportBL.LibraryExportBL.ISolManExportBl>(new[] { typeof(Startup).Assembly },
                                            ServiceLifetime.Transient);
            // Each RegisterAllTypes call passes this assembly and a transient lifetime for the
            // named interface.
            services.RegisterAllTypes<SolManConnector.SapSolManBL.ConsolidationBL.RelatedElementConsolidationBL.IRelatedElementConsolidation>(new[] { typeof(Startup).Assembly },
                                            ServiceLifetime.Transient);
            services.RegisterAllTypes<SolManConnector.SapSolManBL.CoronaBL.CoronaElementsFactory.ICoronaCreator>(new[] { typeof(Startup).Assembly },
                                    ServiceLifetime.Transient);
            services.AddTransient<SolManConnector.ZFSpecificLogic.IZFSpecificLogic, SolManConnector.ZFSpecificLogic.ZFSpecificLogic>();
            services.AddTransient<SolManConnector.SapSolManBL.CoronaBL.CoronaElementsFactory.IDocumentLinkCreator, SolManConnector.SapSolManBL.CoronaBL.CoronaElementsFactory.DocumentLinkCreator>();
        }

        //application stop logging
        private void OnAppStop()
        {
            // Exceptions from logging are swallowed so that a logging failure cannot escape the
            // lifetime callback.
            try
            {
                Log.Information("SOLMAN CONNECTOR: APPLICATION STOPPED.");
            }
            catch (Exception x)
            {

            }
        }

        private void OnShutdown()
        {
            // Runs on ApplicationStopping, before OnAppStop; errors are swallowed the same way.
            try
            {
                Log.Information("SOLMAN CONNECTOR: APPLICATION STOPPING.");
            }
            catch (Exception x)
            {

            }
        }

        //application start logging
        private void OnStart()
        {
            // Runs once the host has started; errors are swallowed as in the other callbacks.
            try
            {
                Log.Information("SOLMAN CONNECTOR: APPLICATION STARTED.");
            }
            catch (Exception x)
            {

            }
        }
    }
}
