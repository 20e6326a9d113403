/*
 * Adds two managed-tag settings to SystemInstance when they are absent, then starts migrating
 * legacy tags to the relational tag system through a DatabaseTask. Existing settings are left as
 * they are, so reruns neither duplicate nor overwrite them.
 */
using System.Linq;
using BiPortal.Classes.Utils;
using BiPortal.Models;
using BiPortal.Models.Entities;
using BiPortal.Models.Enums;

namespace BiPortal.Classes.SeedUpdates
{
    public class LP174: ISeedUpdate
    {
        public string StoryId
        {
            get { return "LP-174"; }
        }

        public void Run(BiPortalDbContext dbContext)
        {
            if (!dbContext.SystemInstance.Any(sys => sys.Name == "ManagedTagsSubmissionBehaviour"))
            {
                dbContext.SystemInstance.Add(new SystemInstance
                {
                    Name = "ManagedTagsSubmissionBehaviour",
                    Value = TagSubmissionBehaviour.AcceptAll.ToString()
                }); 
            }

            if (!dbContext.SystemInstance.Any(sys => sys.Name == "ManagedTagsCasingBehaviour"))
            {
                dbContext.SystemInstance.Add(new SystemInstance
                {
                    Name = "ManagedTagsCasingBehaviour",
                    Value = NodeConfiguration.IsStandard
                        ? TagCasingBehaviour.Insensitive.ToString()
                        : TagCasingBehaviour.Sensitive.ToString()
                }); 
            }

            // The migration lambda receives its own db argument from DatabaseTask instead of using
            // dbContext.
            var managedTagMigrationTask = new DatabaseTask(db => 
                new ManagedTagsUtility(db, false).MigrateLegacyTagsToRelationalSystemAsync()
            );
            managedTagMigrationTask.RunAsync();

            dbContext.SaveChanges();
        }
    }
}
