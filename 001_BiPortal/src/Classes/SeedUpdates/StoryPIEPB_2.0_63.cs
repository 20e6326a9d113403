/*
 * Sets the IsBetaMode system setting to the string "false" when that setting exists; without it,
 * nothing is changed or saved.
 */
using BiPortal.Models;
using BiPortal.Models.Entities;
using System.Data.Entity;
using System.Linq;

namespace BiPortal.Classes.SeedUpdates
{
    public class PIEPB636 : ISeedUpdate
    {
        public string StoryId => "PIEPB636";

        public void Run(BiPortalDbContext ctx)
        {
            SystemInstance inst = ctx.SystemInstance.FirstOrDefault(x => x.Name == "IsBetaMode");
            if (inst != null)
            {
                // The value is stored as text, like the other SystemInstance values.
                inst.Value = "false";
                ctx.SaveChanges();
            }
        }
    }
}
