/*
 * Resets the EULA to its default through EulaDto.SetDefault, then sets ShowEula to false on every
 * user config, and saves all the changes together.
 */
using BiPortal.Models;
using BiPortal.Models.Entities;
using System.Data.Entity;

namespace BiPortal.Classes.SeedUpdates
{
    class PIEPB203 : ISeedUpdate
    {
        public string StoryId => "PIEPB203";


        public PIEPB203()
        {

        }

        public void Run(BiPortalDbContext ctx)
        {
            Models.DTOs.EulaDto.SetDefault(ctx);

            DbSet<UserConfig> userConfigSet = ctx.UserConfigs;
            // Iterating the DbSet directly queries every UserConfig row.
            foreach(UserConfig uc in userConfigSet)
            {
                uc.ShowEula = false;
            }

            ctx.SaveChanges();
        }
    }
}
