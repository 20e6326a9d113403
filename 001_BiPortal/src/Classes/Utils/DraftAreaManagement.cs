/*
 * Loads draft areas from the database with their audiences eagerly included. Callers can get all
 * areas, the areas that a set of directory object ids may see, or the default areas matched by
 * fixed source fields.
 */
using BiPortal.Models;
using BiPortal.Models.Entities;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;

namespace BiPortal.Classes.Utils
{
    public static class DraftAreaManagement
    {
        public static async Task<IList<DraftArea>> GetAllowedDraftAreasAsync(BiPortalDbContext db, List<Guid> objectIds, bool getAllDraftAreas)
        {
            var draftAreasQuery = db.DraftAreas
                .Include(draftArea => draftArea.DraftAreaAudiences);

            // If getAllDraftAreas is true, no filter is applied and objectIds is ignored.
            if (getAllDraftAreas == false)
            {
                // An area with no audiences is open to everyone. Otherwise at least one of its
                // audiences must be in objectIds: audiences {A, C} with objectIds {A, B} matches,
                // while {C} does not.
                draftAreasQuery = draftAreasQuery
                    .Where(draftArea =>
                        !draftArea.DraftAreaAudiences.Any()
                        || draftArea.DraftAreaAudiences.Any(aud => objectIds.Contains(aud.Audience)));
            }

            // The database query runs only here, after any filter has been added.
            return await draftAreasQuery.ToListAsync();
        }

        public static async Task<IList<DraftArea>> GetAllowedDraftAreaForControlNodeAsync(BiPortalDbContext db)
        {
            var draftAreasQuery = db.DraftAreas
                .Include(drafArea => drafArea.DraftAreaAudiences)
                .Where(draftArea => draftArea.IsDefault && draftArea.SourceItemId == null && draftArea.SourceSystemId == 1);

            return await draftAreasQuery.ToListAsync();
        }

        public static async Task<IList<DraftArea>> GetAllDraftAreasAsync(BiPortalDbContext db)
        {
            var draftAreas = await db.DraftAreas
                .Include(draftArea => draftArea.DraftAreaAudiences)
                .ToListAsync();

            return draftAreas;
        }
    }
}
