/*
 * Gives every asset and source system with a null DraftAreaId the default draft area.
 * GetDefaultDraftArea runs first, because both update steps copy its Id. When no default area
 * exists, it creates and saves one named Default that is bound to the Internal source system. Each
 * update step then saves once.
 */
using System;
using System.Linq;
using BiPortal.Models;
using BiPortal.Models.Entities;

namespace BiPortal.Classes.SeedUpdates
{
    public class PIEBP517 : ISeedUpdate
    {
        public string StoryId => "PIEBP-517";
        public void Run(BiPortalDbContext dbContext)
        {
            var defaultDraftArea = GetDefaultDraftArea(dbContext);
            UpdateAssetsWithDraftArea(dbContext, defaultDraftArea);           
            UpdateSourceSystemsWithDraftArea(dbContext, defaultDraftArea);
        }

        private void UpdateAssetsWithDraftArea(BiPortalDbContext dbContext,DraftArea defaultDraftArea)
        {
            var assetsFromBi = dbContext.BIAssets.Where(asset => asset.DraftAreaId == null);
            foreach (var asset in assetsFromBi)
            {
                asset.DraftAreaId = defaultDraftArea.Id;
            }

            dbContext.SaveChanges();

        }

        private void UpdateSourceSystemsWithDraftArea(BiPortalDbContext dbContext, DraftArea defaultDraftArea)
        {
            // The Internal source system is only read when the default area is created, so it also
            // receives the default Id here if its DraftAreaId is null.
            var sourceSystems = dbContext.SourceSystems.Where(sourceSystem => sourceSystem.DraftAreaId == null);
            foreach (var sourceSystem in sourceSystems)
            {
                sourceSystem.DraftAreaId = defaultDraftArea.Id;
            }

            dbContext.SaveChanges();

        }

        private DraftArea GetDefaultDraftArea(BiPortalDbContext dbContext)
        {
            var defaultDraftArea = dbContext.DraftAreas.FirstOrDefault(x=>x.IsDefault==true);
            if (defaultDraftArea == null)
            {
                // First throws if no source system has the Internal connector type, so a default
                // area cannot be created without one.
                defaultDraftArea = new DraftArea()
                {
                    Name = "Default",
                    IsDefault = true,
                    SourceSystemId = dbContext.SourceSystems.First(x=>x.Type==Models.Enums.ConnectorTypes.Internal.ToString()).Id
                };

                dbContext.DraftAreas.Add(defaultDraftArea);
                dbContext.SaveChanges();
            }
            return defaultDraftArea;

        }

    }
}
