/*
 * Adds a system setting named NavigationSlideoutStatus with the value Show, unless a setting with
 * that name already exists.
 */
using BiPortal.Classes.Content;
using BiPortal.Classes.SeedUpdates;
using BiPortal.Models;
using BiPortal.Models.Entities;
using System.Linq;

namespace BiPortal.Classes.SeedUpdates
{
    public class PIEBP694 : ISeedUpdate
    {
        public string StoryId => "PIEBP694";

        public void Run(BiPortalDbContext dbContext)
        {
            AddNavigationSlideoutStatus(dbContext);
        }

        private void AddNavigationSlideoutStatus(BiPortalDbContext ctx)
        {
            var systemInstances = ctx.SystemInstance;
            // The existence check means a second run adds no duplicate row, and neither does an
            // instance that already has the setting.
            if (systemInstances.Any(si => si.Name == "NavigationSlideoutStatus")) return;

            systemInstances.Add(new SystemInstance
            {
                Name = "NavigationSlideoutStatus",
                Value = "Show"
            });
            ctx.SaveChanges();
        }
    }
}
