/*
 * Runs the data glossary synchronisation once as a seed update; the context passed in is not used.
 */
using BiPortal.Classes.DataGlossary;
using BiPortal.Models;

namespace BiPortal.Classes.SeedUpdates
{
    public class LP1077B : ISeedUpdate
    {
        public string StoryId => "LP1077B";

        public void Run(BiPortalDbContext ctx)
        {
            GlossarySync.RunGlossarySync();
        }
    }
}
