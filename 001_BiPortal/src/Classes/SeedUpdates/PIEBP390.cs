/*
 * Adds a system instance setting named IsBetaMode with the string value false and saves it
 * straight away through the same context.
 */
using System.Linq;
using BiPortal.Models;
using BiPortal.Models.Entities;

namespace BiPortal.Classes.SeedUpdates
{
    class PIEBP390 : ISeedUpdate
    {
        public string StoryId => "PIEBP390";

        public PIEBP390()
        {
        }


        public void Run(BiPortalDbContext dbContext)
        {
            AddSystemInstanceItem(dbContext, "IsBetaMode", "false");
        }

        private void AddSystemInstanceItem(BiPortalDbContext ctx, string name, string value)
        {
            var item = ctx.SystemInstance.FirstOrDefault(x => x.Name == name);
            item = new SystemInstance { Name = name, Value = value };
            ctx.SystemInstance.Add(item);
            ctx.SaveChanges();
        }

    }
}
