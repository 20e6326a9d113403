/*
 * One seed update, keyed by story id and run against the database context.
 */
using BiPortal.Models;

namespace BiPortal.Classes.SeedUpdates;

interface ISeedUpdate
{
    string StoryId { get; }
    void Run(BiPortalDbContext dbContext);
}
