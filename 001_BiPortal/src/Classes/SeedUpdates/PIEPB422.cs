/*
 * Converts the MaximiseMenu system instance setting from numeric values to named ones: 1 becomes
 * Always and 0 becomes ExceptAssets.
 */
using System.Linq;
using BiPortal.Models;

namespace BiPortal.Classes.SeedUpdates
{
    ///
    /// Updates values for navigation panel feature
    ///
    class PIEPB422 : ISeedUpdate
    {
        public string StoryId => "PIEPB422";

        private readonly string MaximiseMenuKey = "MaximiseMenu";

        public PIEPB422()
        {
        }

        public void Run(BiPortalDbContext ctx)
        {
            var sysInst = ctx.SystemInstance.FirstOrDefault(u => u.Name == MaximiseMenuKey);
            if (sysInst == null) return;

            // A missing setting exits early; any other value, including one already converted, is
            // kept unchanged, though the save still runs.
            if (sysInst.Value == "1") sysInst.Value = "Always";
            else if (sysInst.Value == "0") sysInst.Value = "ExceptAssets";

            ctx.SaveChanges();
        }
    }
}
