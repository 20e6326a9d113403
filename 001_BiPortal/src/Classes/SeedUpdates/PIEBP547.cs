/*
 * Changes the category of every asset type from Glossary to Data Catalogue and saves all changes
 * at once; asset types in other categories are untouched.
 */
using System.Linq;
using BiPortal.Models;

namespace BiPortal.Classes.SeedUpdates
{
    class PIEBP547 : ISeedUpdate
    {
        public string StoryId => "PIEBP5477";

        public void Run(BiPortalDbContext dbContext)
        {

            var glossaryAssetTypes = dbContext.BIAssetTypes.Where(biAssetType => biAssetType.Category == "Glossary");

            foreach (var assetType in glossaryAssetTypes)
            {
                assetType.Category = "Data Catalogue";
            }

            dbContext.SaveChanges();
        }

    }


}
