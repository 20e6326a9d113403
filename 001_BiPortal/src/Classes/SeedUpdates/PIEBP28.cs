/*
 * Sets the DefaultAssetView system instance setting to Alphabetical, updating the first row with
 * that name in place or inserting a new row when none exists.
 */
using System.Linq;
using BiPortal.Models;
using BiPortal.Models.Entities;

namespace BiPortal.Classes.SeedUpdates
{
    class PIEBP28 : ISeedUpdate
    {
        public string StoryId => "PIEBP28";

        public PIEBP28()
        {
        }


        public void Run(BiPortalDbContext dbContext)
        {
            AddSystemInstanceItem(dbContext, "DefaultAssetView", "Alphabetical");
        }

        private void AddSystemInstanceItem(BiPortalDbContext ctx, string name, string value)
        {
            // The existing row is kept and only its Value is overwritten; either branch ends with
            // its own save.
            var item = ctx.SystemInstance.FirstOrDefault(x => x.Name == name);
            if (item != null)
            {
                //update existing
                item.Value = value;
                ctx.SaveChanges();
            }
            else
            {
                item = new SystemInstance { Name = name, Value = value };
                ctx.SystemInstance.Add(item);
                ctx.SaveChanges();
            }
        }

    }
}
