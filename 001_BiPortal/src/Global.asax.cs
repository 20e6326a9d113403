using System;
using System.Net;
using System.Web.Http;
using System.Web.Mvc;
using System.Web.Routing;
using BiPortal.Classes.Configuration;
using BiPortal.Classes.Connections;
using BiPortal.Classes.Connectors;
using BiPortal.Classes.Utils;
using Serilog;

namespace BiPortal
{
    /// <summary>
    /// Starts the portal: logger, certificate validation, database migrations and seed, Web API,
    /// MVC filters and routes, and the connector start-up cleanup. The OWIN side starts in Startup.
    /// </summary>
    public class MvcApplication : System.Web.HttpApplication
    {
        protected void Application_Start()
        {
            Logging.ConfigureLogger();

            // Outgoing HTTPS calls (connectors, sign-in services) accept a certificate by the
            // rules and trusted roots of CertificateValidator.
            ServicePointManager.ServerCertificateValidationCallback = new CertificateValidator().CertificateValidationCallback;

            // The database steps come first; a database that can't be reached is logged and the
            // portal still answers its requests.
            try
            {
                Log.Logger.Information("Running database migrations and seed");
                Migrations.Configuration.RunMigrations();
                // Syncs left "InProgress" by a stopped service are closed before Hangfire runs jobs.
                ConnectorJob.CleanupJobsOnStartup();
                // SignalR connections stored before a restart are gone: clients connect anew.
                ConnectionHandler.RemoveConnections();
            }
            catch (Exception ex)
            {
                Log.Logger.Fatal(ex, "Database unavailable at start-up: {Message}", ex.GetBaseException().Message);
            }

            Log.Logger.Information("Registering Web API, Swagger, MVC filters and routes");
            GlobalConfiguration.Configure(WebApiConfig.Register);
            SwaggerConfig.Register(GlobalConfiguration.Configuration);
            FilterConfig.RegisterGlobalFilters(GlobalFilters.Filters);
            RouteConfig.RegisterRoutes(RouteTable.Routes);
            Log.Logger.Information("Application started");
        }
    }
}
