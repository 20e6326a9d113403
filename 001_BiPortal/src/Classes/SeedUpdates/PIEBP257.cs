/*
 * Resets the KeepAssetUsage system instance setting to 2.0 by deleting any existing row with that
 * name and inserting a fresh one.
 */
using System.Collections.Generic;
using System.Linq;
using BiPortal.Models;
using BiPortal.Models.Entities;

namespace BiPortal.Classes.SeedUpdates
{
    class PIEBP257 : ISeedUpdate
    {
        public string StoryId => "PIEBP257";

        public PIEBP257()
        {
        }


        public void Run(BiPortalDbContext dbContext)
        {
            AddSystemInstanceItem(dbContext, "KeepAssetUsage", "2.0");
        }

        private void AddSystemInstanceItem(BiPortalDbContext ctx, string name, string value)
        {
            // Only the first row with this name is removed, and the deletion is saved before the
            // new row is added and saved.
            var item = ctx.SystemInstance.FirstOrDefault(x => x.Name == name);
            //delete existing
            if (item != null)
            {
                ctx.SystemInstance.Remove(item);
                ctx.SaveChanges();
            }

            item = new SystemInstance { Name = name, Value = value };
            ctx.SystemInstance.Add(item);
            ctx.SaveChanges();
        }

    }
}
