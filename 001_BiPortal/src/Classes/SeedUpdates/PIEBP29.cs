/*
 * Deletes the ShowWhatsHot and ShowWhatsNew system instance settings where present, saving after
 * each removal.
 */
using System.Collections.Generic;
using System.Linq;
using BiPortal.Models.Entities;
using BiPortal.Models;

namespace BiPortal.Classes.SeedUpdates
{
    class PIEBP29 : ISeedUpdate
    {
        public string StoryId => "PIEBP29";

        public PIEBP29()
        {
        }


        public void Run(BiPortalDbContext dbContext)
        {
            // Clear the home page configurations as its now part of it own setting in redarea
            var items = new List<string>
            {
                "ShowWhatsHot",
                "ShowWhatsNew"
            };

            foreach (var name in items)
            {
                // Only the first row for each name is removed; a name with no row is skipped
                // without error, so the loop still goes on to the next name.
                var item = dbContext.SystemInstance.FirstOrDefault(x => x.Name == name);
                if (item != null)
                {
                    dbContext.SystemInstance.Remove(item);
                    dbContext.SaveChanges();
                }
            }
        }

    }
}
