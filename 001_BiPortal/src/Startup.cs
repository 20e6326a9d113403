/*
 * Builds the OWIN pipeline: DirectoryServicesFactory supplies the sign-in middleware for its
 * DeploymentType and the handlers behind /Login and /Logout, then Hangfire is registered with its
 * jobs. A connector job is added or updated for every source system that isn't built in,
 * CleanupNonExistentJobs runs only after those, and seven daily jobs follow. Any exception in the
 * Hangfire part is logged as fatal and swallowed, so sign-in and the two routes are set up either
 * way.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using BiPortal.Classes.Configuration;
using BiPortal.Classes.Connectors;
using BiPortal.Classes.DataGlossary;
using BiPortal.Classes.DirectoryServices;
using BiPortal.Classes.Search;
using BiPortal.Classes.Utils;
using BiPortal.Models;
using BiPortal.Models.DTOs;
using Owin;
using Serilog;

namespace BiPortal
{
    /// <summary>
    /// The OWIN pipeline: the sign-in middleware of the configured DeploymentType, /Login and
    /// /Logout, then Hangfire with its recurring jobs.
    /// </summary>
    public class Startup
    {
        public void Configuration(IAppBuilder app)
        {
            Log.Logger.Information("Configuring directory services for {DeploymentType}", DirectoryServicesFactory.DeploymentType);
            // Added ahead of the Map branches, so the sign-in middleware comes earlier in the
            // pipeline than /Login and /Logout.
            DirectoryServicesFactory.GetConfiguration().ConfigureDirectory(app);

            app.Map("/Login", login => login.Run(context =>
            {
                DirectoryServicesFactory.GetAuthManagement().SignInChallenge(context);
                // Run ends the branch, so nothing later in the pipeline handles /Login; the work
                // is synchronous, hence the finished task.
                return Task.FromResult(0);
            }));
            app.Map("/Logout", logout => logout.Run(context =>
            {
                DirectoryServicesFactory.GetAuthManagement().SignOut(context, DirectoryServicesFactory.GetUrlAndScheme());
                return Task.FromResult(0);
            }));

            // Hangfire keeps its storage in the portal's database; a database that can't be
            // reached is logged and the rest of the pipeline still runs.
            try
            {
                Log.Logger.Information("Registering Hangfire and its recurring jobs");
                HangfireConfig.Register(app);

                using (var db = new BiPortalDbContext())
                {
                    // Built-in source systems get no connector job; ToList reads the rows before
                    // any job call is made.
                    foreach (var sourceSystem in db.SourceSystems.Where(x => !x.IsBuiltIn).ToList())
                    {
                        ConnectorJob.AddOrUpdate(sourceSystem.Id, sourceSystem.ConType);
                    }
                }
                HangfireConfig.CleanupNonExistentJobs();

                HangfireConfig.RegisterDailyJob(() => EulaDto.RunPeriodicEnforcement());
                HangfireConfig.RegisterDailyJob(() => GlossarySync.RunGlossarySync());
                HangfireConfig.RegisterDailyJob(() => UsageLogDetails.ClearUsageLog());
                HangfireConfig.RegisterDailyJob(() => AssetUsageDetails.ClearAssetUsage());
                HangfireConfig.RegisterDailyJob(() => ConnectorJob.CleanupSyncHistory());
                HangfireConfig.RegisterDailyJob(() => AssetSearchResult.BackgroundCleanupSearchResults());
                HangfireConfig.RegisterDailyJob(() => ManagedTagsUtility.SendTagPublishNotificationAsync());
            }
            catch (Exception ex)
            {
                // GetBaseException gives the innermost exception, so the log names the underlying
                // cause rather than a wrapper.
                Log.Logger.Fatal(ex, "Hangfire not started, database unavailable: {Message}", ex.GetBaseException().Message);
            }
        }
    }
}
