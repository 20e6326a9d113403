/*
 * Starts a background refresh of asset search results without waiting for it. It then reads the
 * database's full-text search status. When that status is true, it creates the catalog, creates
 * the index and enables the index, in that order.
 */
using BiPortal.Classes.Search;
using BiPortal.Models;
using BiPortal.Models.Entities;
using BiPortal.Models.DTOs;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Web;

namespace BiPortal.Classes.Upgrades
{
    public class Version41 : IVersionUpgrade
    {
        public Version Version
        {
            get { return new Version("4.1"); }
        }

        public bool AlreadyApplied(Version seedVersion)
        {
            return seedVersion >= Version;
        }
        public void Migrate(BiPortalDbContext dbContext)
        {
            //Notify Full Text Search needs updating
            Task.Run(async () =>
            {
                // The task is not awaited, so Migrate goes on while the refresh runs, and an
                // exception from the refresh does not reach this method.
                await AssetSearchResult.BackgroundBulkUpdateResults();
            });

            // Single requires the status query to return exactly one row; zero or several rows
            // throw.
            SearchStatus results = dbContext.Database.SqlQuery<SearchStatus>(SearchCommands.CheckSearchStatus).Single();
            if (results.FtsStatus==true)
            {
                // DoNotEnsureTransaction stops Entity Framework from wrapping each of the three
                // commands in a transaction of its own.
                dbContext.Database.ExecuteSqlCommand(System.Data.Entity.TransactionalBehavior.DoNotEnsureTransaction, SearchCommands.CreateCatalog);
                dbContext.Database.ExecuteSqlCommand(System.Data.Entity.TransactionalBehavior.DoNotEnsureTransaction, SearchCommands.CreateIndex);
                dbContext.Database.ExecuteSqlCommand(System.Data.Entity.TransactionalBehavior.DoNotEnsureTransaction, SearchCommands.EnableIndex);
            }
            dbContext.SaveChanges();
        }
    }
}
