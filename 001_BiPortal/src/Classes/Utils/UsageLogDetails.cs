/*
 * Records asset usage and keeps monthly usage counts. LogUsageAsync saves a UsageLog row for the
 * asset, type and user, using the current directory user when none is passed, then calls
 * AddAssetUsage. AddAssetUsage runs a SQL MERGE that recounts the asset's interactions for the
 * current month into AssetUsage. ClearUsageLog deletes log rows older than the retention setting,
 * creating that setting with 60 days when it is missing. Each method opens and disposes its own
 * context.
 */
using BiPortal.Classes.DirectoryServices;
using BiPortal.Models;
using BiPortal.Models.Entities;
using BiPortal.Models.Enums;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace BiPortal.Classes.Utils
{
    public class UsageLogDetails
    {
        /// <summary>
        /// RegisteredBy defaults to Guid.Empty, which stands for the current user.
        /// </summary>
        public async Task<UsageLog> LogUsageAsync(int BiAssetId, LogType Type, Guid RegisteredBy = new Guid())
        {
            Guid user;

            // Passing Guid.Empty explicitly has the same effect as omitting it.
            if (RegisteredBy == new Guid())
            {
                IDirectoryActions directoryActions = DirectoryServicesFactory.GetActions();
                user = directoryActions.GetCurrentUserId();
            }
            else
            {
                user = RegisteredBy;
            }

            using (var ctx = new BiPortalDbContext())
            {
                // Add a new usage log
                UsageLog ul = new UsageLog()
                {
                    BIAssetId = BiAssetId,
                    Type = Type,
                    Logged = DateTimeOffset.Now,
                    User = user
                };
                ctx.UsageLogs.Add(ul);
                // The log row must be saved before the merge, because the merge recounts UsageLog
                // rows from the database and would otherwise miss this interaction.
                await ctx.SaveChangesAsync();

                // Updates the asset usage rating table if needed
                await AddAssetUsage(BiAssetId, Type.ToString());

                return ul;
            }
        }

        public async Task AddAssetUsage(int biAssetId, string type)
        {
            // Updates the asset usage rating table
            using (var ctx = new BiPortalDbContext())
            {
                // The month is padded to two digits, so any year followed by month 7 ends in 07,
                // giving a six-digit year-month number.
                var currentPeriod = Convert.ToInt32(string.Format("{0}{1}", DateTime.Now.Year, DateTime.Now.Month.ToString("d2")));

                // The {n} markers become SQL parameters in ExecuteSqlCommandAsync. CONVERT style
                // 111 gives yyyy/mm/dd; cutting it to 8 characters keeps yyyy/mm/, and removing
                // the slashes leaves yyyymm, which is compared with the period. Interactions
                // counts the asset's logs for the month, and UniqueInteractions counts distinct
                // users. On a match, Recency is kept for the 'AssetOpen' type and set to now
                // otherwise. If the asset id has no BIAsset row, the source is empty and nothing
                // changes.
                var mergeAssetUsage = 
                     @" 
                                     MERGE AssetUsage AS TARGET USING (
	                                SELECT b.Id AS AssetId,
		                               i.Interactions,
		                               ui.UniqueInteractions,
		                               {0} AS YearMonthId,
							           SYSDATETIMEOFFSET() as Recency
	                                FROM BIAsset b
	                                OUTER APPLY( 
		                                SELECT COUNT (BIAssetId) AS Interactions
		                                FROM UsageLog ul1
		                                WHERE ul1.BIAssetId = b.Id
			                                AND REPLACE(CONVERT(VARCHAR(8), Ul1.Logged, 111), '/', '') = {1}
	                                ) i
	                                OUTER APPLY( 
		                                SELECT COUNT(*) AS UniqueInteractions
		                                FROM (
			                                    SELECT COUNT (BIAssetId) AS Interactions,[User]
			                                    FROM UsageLog ul1
			                                    WHERE ul1.BIAssetId = b.Id
				                                AND REPLACE(CONVERT(VARCHAR(8), Ul1.Logged, 111), '/', '') = {2}
			                                GROUP BY [BIAssetId], [User]
		                                    ) a
	                                ) ui
	                                WHERE b.Id = {3} 
                                     ) AS SOURCE
                                     ON (TARGET.AssetId = SOURCE.AssetId)
                                     AND (Target.YearMonthId = SOURCE.YearMonthId)
                                        
                                     WHEN MATCHED THEN
                                            UPDATE SET TARGET.Interactions = SOURCE.Interactions, 
		                                TARGET.UniqueInteractions = SOURCE.UniqueInteractions,
										TARGET.Recency = (IIF({4}='AssetOpen', (Select Recency from AssetUsage where AssetId=SOURCE.AssetId and  YearMonthId=SOURCE.YearMonthId),SOURCE.Recency))

                                     WHEN NOT MATCHED BY TARGET THEN 
	                                 INSERT (AssetId, Interactions, UniqueInteractions, YearMonthId,Recency)
                                     VALUES (SOURCE.AssetId, SOURCE.Interactions, SOURCE.UniqueInteractions, SOURCE.YearMonthId, SYSDATETIMEOFFSET());";

                try
                {
                    // Argument order follows the markers: the period three times, then the asset
                    // id, then the type name.
                    await ctx.Database.ExecuteSqlCommandAsync(mergeAssetUsage, currentPeriod, currentPeriod, currentPeriod, biAssetId, type);
                    await ctx.SaveChangesAsync();
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
        }

        public static void ClearUsageLog()
        {
            BiPortalDbContext ctx = null;
            
            try
            {
                ctx = new BiPortalDbContext();

                // Get usage log length
                var entity = ctx.SystemInstance.FirstOrDefault(u => u.Name == SystemInstanceKeys.KeepUsageLogKey);
                // A missing setting is created with 60 and saved at once, so later runs and other
                // readers find it.
                if (entity == null)
                {
                    // Default to 60 days
                    entity = new SystemInstance()
                    {
                        Name = SystemInstanceKeys.KeepUsageLogKey,
                        Value = "60"
                    };
                    ctx.SystemInstance.Add(entity);
                    ctx.SaveChanges();
                }

                // Delete where older than passed date
                DateTimeOffset date = DateTimeOffset.Now.AddDays(-Convert.ToDouble(entity.Value));
                // RemoveRange loads the matching rows, and each one is deleted on SaveChanges.
                ctx.UsageLogs.RemoveRange(ctx.UsageLogs.Where(x => x.Logged < date));
                ctx.SaveChanges();
            }
            finally
            {
                if (ctx != null)
                    ctx.Dispose();
            }
        }
    }
}
