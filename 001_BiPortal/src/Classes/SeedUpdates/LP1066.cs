/*
 * On nodes other than the control node, merges duplicate asset entities from the internal source
 * system, then runs the background cleanup of asset search results. FixDuplicateRecords groups
 * internal asset entities by AssociatedObjectId. For each group with more than one row, it keeps
 * the lowest-Id entity, moves the group's relationships and missing custom attributes onto it, and
 * deletes the rest. The three per-group steps must run in this order, because each one reads the
 * remaining duplicates through the same query before they are removed.
 */
using System;
using System.Data.Entity;
using System.Linq;
using System.Web;
using BiPortal.Classes.DataGlossary;
using BiPortal.Classes.Search;
using BiPortal.Classes.Utils;
using BiPortal.Models;
using BiPortal.Models.Entities;
using BiPortal.Models.Enums;

namespace BiPortal.Classes.SeedUpdates
{
    //Assets on LM1 shadow search index not always updated
    public class LP1066 : ISeedUpdate
    {
        public string StoryId
        {
            get { return "LP1066"; }
        }

        public void Run(BiPortalDbContext ctx)
        {
            // Control nodes leave both entities and search results untouched.
            if (NodeConfiguration.IsControl)
            {
                return;
            }

            FixDuplicateRecords(ctx);
            CleanupSearchResults();
        }

        private void FixDuplicateRecords(BiPortalDbContext ctx)
        {
            var internalType = ctx.SourceSystems.FirstOrDefault(ss => ss.Type == ConnectorTypes.Internal.ToString());

            // This is a deferred query, so each later use runs it again against the database and
            // sees saves made earlier in the loop.
            var internalAssets = ctx.Entity.Where(x => x.AssociationType == EntityAssociationType.Asset && x.SourceSystemId == internalType.Id);

            // Only the group keys are materialised. For example, AssociatedObjectId 7 on two rows
            // and 9 on one row gives the list [7].
            var duplicatedRecords = internalAssets.GroupBy(x => x.AssociatedObjectId)
                                                  .Where(x => x.Count() > 1)
                                                  .Select(x => x.Key)
                                                  .ToList();

            foreach (var associatedObjectId in duplicatedRecords)
            {
                var entitiesForAsset = internalAssets.Where(x => x.AssociatedObjectId == associatedObjectId)
                                  .Include(x => x.Sources)
                                  .Include(x => x.Targets)
                                  .Include(x => x.CustomAttributes);
                var minId = entitiesForAsset.Min(x => x.Id);
                // The lowest Id survives. With Ids 12, 15 and 20, entity 12 keeps everything and
                // 15 and 20 are removed.
                var minEntity = entitiesForAsset.Single(x => x.Id == minId);

                SetRelationshipsOnMinEntity(ctx, entitiesForAsset, minEntity);
                SetCustomAttributesOnMinEntity(ctx, entitiesForAsset, minEntity, internalType);
                RemoveDuplicateEntities(ctx, entitiesForAsset, minEntity);
            }
        }

        private void RemoveDuplicateEntities(BiPortalDbContext ctx, IQueryable<Entity> entitiesForAsset, Entity minEntity)
        {
            var entitiesForRemoval = entitiesForAsset.Where(x => x.Id != minEntity.Id).ToList();
            ctx.Entity.RemoveRange(entitiesForRemoval);
            ctx.SaveChanges();
        }

        private void SetCustomAttributesOnMinEntity(BiPortalDbContext ctx, IQueryable<Entity> entitiesForAsset, Entity minEntity, SourceSystem internalType)
        {
            // Only the other entities' attributes are walked. A type the survivor already has
            // keeps the survivor's value. For a missing type, the first duplicate that supplies it
            // wins, because the added copy is seen by the next Any check. Copies are re-sourced to
            // the internal system with an empty SourceItemId.
            var duplicateSourcedEntity = entitiesForAsset.Where(x => x.Id != minEntity.Id)
                                                         .SelectMany(x => x.CustomAttributes);

            foreach (var dupCustomAttr in duplicateSourcedEntity)
            {
                var customAttributeExists = minEntity.CustomAttributes.Any(x => x.CustomAttributeTypeId == dupCustomAttr.CustomAttributeTypeId);
                if (!customAttributeExists)
                {
                    minEntity.CustomAttributes.Add(new CustomAttribute { CustomAttributeTypeId = dupCustomAttr.CustomAttributeTypeId, Value = dupCustomAttr.Value, SourceSystemId = internalType.Id, SourceItemId = string.Empty });
                }
            }
            ctx.SaveChanges();
        }

        private void SetRelationshipsOnMinEntity(BiPortalDbContext ctx, IQueryable<Entity> entitiesForAsset, Entity minEntity)
        {
            // Collect distinct list of sources and targets into a list.
            var sources = entitiesForAsset.SelectMany(x => x.Sources).Distinct().ToList();
            var targets = entitiesForAsset.SelectMany(x => x.Targets).Distinct().ToList();

            // Clear all entitiesForAsset in list, to avoid primary key conflicts when adding sources/targets to the minentity.
            foreach (var entity in entitiesForAsset)
            {
                entity.Sources.Clear();
                entity.Targets.Clear();
            }

            ctx.SaveChanges();

            // Set minimum Id entity sources and targets 
            minEntity.Sources = sources;
            minEntity.Targets = targets;

            ctx.SaveChanges();
        }

        private void CleanupSearchResults()
        {
            // Blocks until the asynchronous cleanup finishes, so Run returns only after the search
            // results are cleaned.
            AssetSearchResult.BackgroundCleanupSearchResults()
                             .GetAwaiter()
                             .GetResult();
        }
    }
}
