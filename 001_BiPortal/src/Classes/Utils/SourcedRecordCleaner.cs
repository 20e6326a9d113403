/*
 * Deletes every row with a non-null SourceItemId from seven ISourcedRecord entity sets. All
 * removals are queued on one context and written by a single SaveChangesAsync call.
 */
using BiPortal.Models;
using BiPortal.Models.Entities;
using BiPortal.Models.Interfaces;
using System;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;

namespace BiPortal.Classes.Utils
{
    public class SourcedRecordCleaner
    {
        public async Task RunCleanupAsync()
        {
            using (var context = new BiPortalDbContext())
            {
                RemoveSourcedRecords<BIAsset>(context);
                RemoveSourcedRecords<BIAssetType>(context);
                RemoveSourcedRecords<Term>(context);
                RemoveSourcedRecords<TermSet>(context);
                RemoveSourcedRecords<TileLayout>(context);
                RemoveSourcedRecords<Tile>(context);
                RemoveSourcedRecords<TileFace>(context);

                // Nothing reaches the database until this save, and Entity Framework applies the
                // queued deletions together in one transaction.
                await context.SaveChangesAsync();
            }
        }

        /// <summary>
        /// T must implement ISourcedRecord so the SourceItemId filter can be written. The same
        /// context is returned unchanged.
        /// </summary>
        private BiPortalDbContext RemoveSourcedRecords<T>(BiPortalDbContext context) where T : class, ISourcedRecord 
        {
            DbSet<T> dbSet = context.Set<T>();

            IQueryable<T> sourcedRecords = dbSet.Where(ent => ent.SourceItemId != null);

            // RemoveRange enumerates the query, loading the matching entities into the context
            // before marking them deleted.
            dbSet.RemoveRange(sourcedRecords);

            return context;
        }
    }
}
