/*
 * Replaces a term's audience rows with a new list, using two separate database saves.
 */
using BiPortal.Models;
using BiPortal.Models.Entities;
using Serilog;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;

namespace BiPortal.Classes.Utils
{
    public static class MetedataManagement
    {

        // Removes all existing audiences of the term from the database
        // and adds the audiences from the given list
        public static async Task UpdateTermAudience(BiPortalDbContext db, List<System.Guid> audienceList, int termId)
        {
            List<TermAudience> termAudience = new List<TermAudience>();

            var termAudiences = db.TermAudiences.Where(x => x.TermId == termId);

            if(termAudiences != null)
            {
                // The old rows are deleted and saved before any new row is added. If the later
                // save fails, the term keeps no audiences.
                db.TermAudiences.RemoveRange(termAudiences);
                await db.SaveChangesAsync();
            }

            // Each guid becomes one row, so a guid listed twice produces two rows.
            foreach (var audience in audienceList)
            {
                termAudience.Add(new TermAudience()
                {
                    TermId = termId,
                    Audiences = audience,
                    SourceSystemId = 1
                });
            }

            // An empty audienceList skips the second save, so the term is left with no audiences.
            if(termAudience.Count() > 0)
            {
                db.TermAudiences.AddRange(termAudience);
                await db.SaveChangesAsync();
            }


        }
    }
}
