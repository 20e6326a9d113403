/*
 * Schedules and runs source-system import jobs through Hangfire, and repairs sync state left
 * behind by interrupted runs. OnDemand queues a single run, while AddOrUpdate and Remove manage
 * one recurring job per source system; both paths end in Run, which builds a connector and
 * disposes it once its run completes. CleanupJobsOnStartup marks in-progress source systems and
 * sync history rows as errored, and CleanupSyncHistory deletes old history rows.
 */
using System;
using BiPortal.Models.Entities;
using BiPortal.Models.Enums;
using BiPortal.Models;
using System.Linq;
using Serilog;

namespace BiPortal.Classes.Connectors
{
    internal class ConnectorJob
    {
        internal static void OnDemand(int sourceSystemId, ConnectorTypes type)
        {
            Hangfire.BackgroundJob.Enqueue(() => Run(sourceSystemId, type));
        }

        internal static void AddOrUpdate(int sourceSystemId, ConnectorTypes type, int minuteInterval = 10)
        {
            // The job id is built from the source system id, so a repeat call replaces that
            // system's schedule instead of adding another, and Remove must build the same key; for
            // example, id 7 with the default interval gives "SourceSystem-7" firing every 10
            // minutes.
            Hangfire.RecurringJob.AddOrUpdate("SourceSystem-" + sourceSystemId, () => Run(sourceSystemId, type),
                Hangfire.Cron.MinuteInterval(minuteInterval));
        }

        internal static void Remove(int sourceSystemId)
        {
            Hangfire.RecurringJob.RemoveIfExists("SourceSystem-" + sourceSystemId);
        }

        /// <summary>
        /// Hangfire fills {0} with the first argument, so the job name shows the source system id.
        /// </summary>
        [System.ComponentModel.DisplayName("Source System Import - {0}")]
        public static async System.Threading.Tasks.Task Run(int sourceSystemId, ConnectorTypes type)
        {
            var connector = new ConnectorBuilder()
                .WithConnectionType(type)
                .WithSourceSystemId(sourceSystemId)
                .Build();

            // If the builder returns null, the job finishes without doing any work.
            if (connector != null)
            {
                using (connector)
                {
                    await connector.Run();
                }
            }
        }


        internal static void CleanupJobsOnStartup()
        {
            using (var db = new BiPortalDbContext())
            {
                // Status is stored as text, so the query compares it with the enum's string form.
                var items = db.SourceSystems.Where(x => x.SyncStatus == SyncStatus.InProgress.ToString()).ToList();
                foreach (var sourceSystem in items)
                {
                    sourceSystem.SyncStatusType = SyncStatus.Error;
                    sourceSystem.LastSync = DateTime.Now;
                    sourceSystem.Message = "Landeto Publish service was stopped or terminated during the running of this Sync. Please run the sync again to ensure correct results.";
                }

                var syncHistoryItems = db.SyncHistories.Where(x => x.Status == SyncStatus.InProgress.ToString()).ToList();
                foreach (var syncHistory in syncHistoryItems)
                {
                    syncHistory.Status = SyncStatus.Error.ToString();
                    syncHistory.EndDate = DateTime.Now;
                    syncHistory.Message = "Landeto Publish service was stopped or terminated during the running of this Sync. Please run the sync again to ensure correct results.";
                }
                // A single SaveChanges commits the source system and history updates together.
                db.SaveChanges();
            }
        }

        /// <summary>
        /// Cleans up sync history entries that are older than 30 days.
        /// </summary>
        public static void CleanupSyncHistory()
        {
            using (var db = new BiPortalDbContext())
            {
                // DATEADD by minus one month cuts at one calendar month back, which is not always
                // exactly 30 days.
                db.Database.ExecuteSqlCommand("DELETE FROM SyncHistory WHERE StartDate < DATEADD(month, -1, GETDATE())");
            }
            Log.Logger.Debug("Cleaned up sync history entries older than 30 days.");
        }
    }
}
