/*
 * Sets up Hangfire with SQL Server storage, a dashboard and a processing server, and keeps the
 * Hangfire tables and recurring jobs in order. Register first runs RefreshHangfire, which drops
 * the Hangfire tables only when no server is registered, and only then configures storage. That
 * order lets storage setup, which prepares the schema by default, start from a clean state. The
 * RegisterDailyJob overloads schedule daily recurring jobs. CleanupNonExistentJobs removes
 * recurring jobs whose source system id no longer exists.
 */
using Hangfire;
using Hangfire.Dashboard;
using Hangfire.Storage;
using BiPortal.Classes.DirectoryServices;
using BiPortal.Models;
using Owin;
using Serilog;
using System;
using System.Configuration;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;

namespace BiPortal.Classes.Configuration
{
    /// <summary>
    /// Configuration for the Hangfire jobs
    /// </summary>
    public class HangfireConfig
    {
        #region Members

        /// <summary>
        /// Connection string entry that Register reads. If no entry has this name, the lookup
        /// returns null and the storage factory fails the first time it opens a connection.
        /// </summary>
        private const string HangfireDbConnectionName = "BiPortalDb";

        #endregion

        #region Methods

        /// <summary>
        /// Register the Hangfire jobs
        /// </summary>
        /// <param name="app"></param>
        public static void Register(IAppBuilder app)
        {
            RefreshHangfire();

            ConnectionStringSettings connection = ConfigurationManager.ConnectionStrings[HangfireDbConnectionName];

            // The factory lambda runs whenever Hangfire needs a connection, so each use gets its
            // own SqlConnection.
            GlobalConfiguration.Configuration
                               .UseSqlServerStorage(() => new SqlConnection(connection.ConnectionString));
            // Dashboard access is decided by HangfireAuthorization instead of Hangfire's default
            // rule, which allows local requests only.
            var hangfireDashboardOptions = new DashboardOptions
            {
                Authorization = new[] { new Classes.DirectoryServices.HangfireAuthorization() }
            };

            app.UseHangfireDashboard("/hangfire", hangfireDashboardOptions);
            app.UseHangfireServer();
        }

        /// <summary>
        /// Register a recurring daily job
        /// </summary>
        public static void RegisterDailyJob(Expression<Action> methodCall)
        {
            // Cron.Daily with a null time zone schedules the job at midnight UTC on the "default"
            // queue. The job id is taken from the method call, so registering the same call again
            // updates the job instead of adding a second one.
            RecurringJob.AddOrUpdate(methodCall, Cron.Daily, null, "default");
        }

        /// <summary>
        /// Overload for methods that return a Task; the schedule, time zone and queue are the same.
        /// </summary>
        public static void RegisterDailyJob(Expression<Func<Task>> methodCall)
        {
            RecurringJob.AddOrUpdate(methodCall, Cron.Daily, null, "default");
        }

        /// <summary>
        /// Issue with Hangfire tables getting into inconsistent states when recreating on multiple servers, this method ensures only
        /// one server can recreate Hangfire tables.
        /// </summary>
        public static void RefreshHangfire()
        {
            // The transaction owns the application lock below. Leaving the using block without
            // Commit rolls back and releases the lock.
            using (var context = new BiPortalDbContext())
            using (var transaction = context.Database.BeginTransaction())
            {
                // Only one instance at a time may check and drop the tables; the lock is held until
                // the transaction ends.
                context.Database.ExecuteSqlCommand("EXEC sp_getapplock @Resource = 'HangfireRefresh', @LockMode = 'Exclusive', @LockOwner = 'Transaction'");

                // Returns true only when HangFire.Server exists and has zero rows; a missing table
                // or any registered server gives false. For example, two server rows give 0 and an
                // empty table gives 1. The IF/ELSE shape always returns exactly one row, which
                // Single needs.
                var shouldRecreateHangfireTables = context.Database.SqlQuery<bool>(@"IF OBJECT_ID('HangFire.Server') IS NOT NULL
                        SELECT CASE WHEN ServerCount = 0 THEN CAST(1 AS BIT)
		                    ELSE CAST(0 AS BIT)
		                    END AS ShouldRecreateTables
	                    FROM (
		                    SELECT COUNT(*) AS ServerCount
		                    FROM HangFire.Server
	                    ) a
                    ELSE 
	                    SELECT CAST(0 AS BIT) ShouldRecreateTables").Single();

                // The early return disposes of the transaction without committing it, which frees
                // the lock for the next waiting instance.
                if (!shouldRecreateHangfireTables)
                {
                    Log.Logger.Debug("Hangfire tables untouched - server connected or another server is recreating tables.");
                    return;
                }

                // If no servers are connected then the Hangfire tables should be deleted in case they were left in an invalid state.
                context.Database.ExecuteSqlCommand(@"
                    DROP TABLE IF EXISTS [Hangfire].[AggregatedCounter]
                    DROP TABLE IF EXISTS [Hangfire].[Counter]
                    DROP TABLE IF EXISTS [Hangfire].[JobParameter]
                    DROP TABLE IF EXISTS [Hangfire].[JobQueue]
                    DROP TABLE IF EXISTS [Hangfire].[List]
                    DROP TABLE IF EXISTS [Hangfire].[State]
                    DROP TABLE IF EXISTS [Hangfire].[Job]
                    DROP TABLE IF EXISTS [Hangfire].[Schema]
                    DROP TABLE IF EXISTS [Hangfire].[Server]
                    DROP TABLE IF EXISTS [Hangfire].[Set]
                    DROP TABLE IF EXISTS [Hangfire].[Hash]
                ");

                // Commit keeps the drops and releases the lock. An instance that was waiting then
                // finds no HangFire.Server table, gets false, and leaves the tables alone.
                transaction.Commit();

                Log.Logger.Debug("Hangfire tables cleaned up.");
            }
        }

        /// <summary>
        /// Works from the recurring job ids. A job named SourceSystem-42 yields 42, ids without
        /// that prefix are skipped, and a job is removed only when no SourceSystems row has that
        /// id.
        /// </summary>
        public static void CleanupNonExistentJobs()
        {
            using (IStorageConnection connection = JobStorage.Current.GetConnection())
            using (BiPortalDbContext context = new BiPortalDbContext())
            {
                // The lookbehind matches the digits right after "SourceSystem-" anywhere in the
                // id. Int32.Parse throws if a digit run is too large for an int.
                var sourceSystemIdsFromJobs = connection
                        .GetRecurringJobs()
                        .Select(val => Regex.Match(val.Id, @"(?<=SourceSystem-)\d+"))
                        .Where(match => match.Success)
                        .Select(match => Int32.Parse(match.Value));

                // The query is lazy and runs during this loop on the open storage connection; each
                // id costs one database query through Any.
                foreach (var id in sourceSystemIdsFromJobs)
                {
                    if (!context.SourceSystems.Any(sourceSystem => sourceSystem.Id == id))
                    {
                        // Removal uses the rebuilt id, so a job whose id only contains the
                        // pattern, such as one with extra text before it, is not removed.
                        RecurringJob.RemoveIfExists($"SourceSystem-{id}");
                    }
                }
            }
        }

        #endregion
    }
}
