/*
 * Marks every Entity row as published and saves all the changes in one call.
 */
using BiPortal.Models;
using System.Linq;

namespace BiPortal.Classes.SeedUpdates
{
    public class PIEBP792 : ISeedUpdate
    {
        public string StoryId => "PIEBP792";

        public void Run(BiPortalDbContext dbContext)
        {
            // ToList loads all rows before the loop, so the edits are made on tracked entities and
            // written by the single SaveChanges below.
            var entities = dbContext.Entity.ToList();
            foreach (var entity in entities)
            {
                entity.IsPublished = true;
            }

            dbContext.SaveChanges();
        }
    }
}
