/*
 * On non-standard nodes, renumbers every navigation panel's Order as a zero-based sequence in
 * ascending Id order and saves the result in one call.
 */
using BiPortal.Models;
using System.Linq;

namespace BiPortal.Classes.SeedUpdates
{
    public class LP901 : ISeedUpdate
    {
        public string StoryId => "LP-901";

        public void Run(BiPortalDbContext dbContext)
        {
            // Standard nodes return here and keep their existing Order values.
            if (Utils.NodeConfiguration.IsStandard) return;

            var navEntries = dbContext.AppNavigationPanels.OrderBy(appNavigationPanel => appNavigationPanel.Id).ToList();

            for (var i = 0; i < navEntries.Count(); i++)
            {
                navEntries[i].Order = i;
            }

            dbContext.SaveChanges();

        }
    }
}
