/*
 * Implements ISeedUpdate under the story id PIEB18; its Run method leaves the context untouched
 * and saves nothing.
 */
using BiPortal.Classes.Search;
using BiPortal.Classes.Utils;
using BiPortal.Models;

namespace BiPortal.Classes.SeedUpdates
{
    class PIEB18 : ISeedUpdate
    {
        public string StoryId => "PIEB18";

        public PIEB18()
        {
        }

        public void Run(BiPortalDbContext ctx)
        {

        }
    }
}
