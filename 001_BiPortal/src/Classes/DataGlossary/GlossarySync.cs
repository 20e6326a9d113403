/*
 * Mirrors BI assets and glossary terms into generic Entity rows, matched by association type and
 * the source id stored as a string in AssociatedObjectId. Sync methods load the source rows,
 * update or create the matching Entity, and rebuild its Sources links: asset entities link to term
 * entities, and term entities link to their parent term's entity. Delete methods find Entity rows
 * by associated id or by entity id, clear their link collections and remove them. The scheduled
 * job first removes orphaned term entities and syncs glossary terms, then does the same for
 * assets.
 */
using BiPortal.Classes.Search;
using BiPortal.Classes.Utils;
using BiPortal.Models;
using BiPortal.Models.Entities;
using BiPortal.Models.Enums;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;

namespace BiPortal.Classes.DataGlossary
{
    internal class GlossarySync
    {
        /// <summary>
        /// Number of assets handled per page in SyncAssetsAsync; for example 600 assets are read as
        /// pages of 250, 250 and 100, and a fourth, empty page ends the loop.
        /// </summary>
        internal const int GLOSSARY_SYNC_PAGE_SIZE = 250;

        #region Assets Logic

        internal static async Task DeleteAssetsAsync(BiPortalDbContext ctx, int assetId)
        {
            // The id is converted to a string because entities store their associated object id as
            // text.
            await DeleteEntitiesByAssociatedIdsAsync(ctx, assetId.ToString(), EntityAssociationType.Asset);
        }

        internal static async Task DeleteAssetsAsync(BiPortalDbContext ctx, IEnumerable<int> assetIds)
        {
            await DeleteEntitiesByAssociatedIdsAsync(ctx, assetIds.Select(x => x.ToString()), EntityAssociationType.Asset);
        }

        internal static Task<int> SyncAssetsAsync(BiPortalDbContext ctx, int assetId) => SyncAssetsAsync(ctx, [assetId]);

        /// <summary>
        /// The id list is turned into a query so the paged overload can apply its own ordering,
        /// Skip and Take.
        /// </summary>
        internal static Task<int> SyncAssetsAsync(BiPortalDbContext ctx, IEnumerable<int> assetIds) => SyncAssetsAsync(ctx, ctx.BIAssets.Where(asset => assetIds.Contains(asset.Id)));

        internal static async Task<int> SyncAssetsAsync(BiPortalDbContext ctx, IQueryable<BIAsset> assetQuery)
        {
            //setting up this migration to the audit trail, we need to be able to identify existing Entities as those generated from this sync once the catalogue become public
            SourceSystem internalSourceSystem = await ctx.SourceSystems.FirstOrDefaultAsync(x => x.Type == ConnectorTypes.Internal.ToString());
            int totalSyncedAssets = 0;
            // Zero-based page index, multiplied by the page size to get the Skip count.
            int i = 0;
            IList<BIAsset> assets;

            do
            {
                // LINQ to Entities only supports Skip on sorted input, and ordering by Id also
                // keeps the page boundaries stable between queries.
                assets = await assetQuery.Include(asset => asset.BIAssetTerms).OrderBy(asset => asset.Id).Skip(i * GLOSSARY_SYNC_PAGE_SIZE).Take(GLOSSARY_SYNC_PAGE_SIZE).ToListAsync();

                List<string> relatedAssetEntityIds = assets.Select(asset => asset.Id.ToString()).ToList();
                // Term ids from every asset on the page are collected and deduplicated, so a
                // single query can fetch all term entities the page may link to.
                List<string> relatedTermIds = assets.SelectMany(asset => asset.BIAssetTerms).Select(term => term.Id.ToString()).Distinct().ToList();
                // Existing asset and term entities for the whole page are fetched up front with
                // their Sources, so SyncAsset can match them in memory instead of querying once
                // per asset.
                List<Entity> relatedAssetEntities = await ctx.Entity.Include(entity => entity.Sources).Where(entity => entity.AssociationType == EntityAssociationType.Asset && relatedAssetEntityIds.Contains(entity.AssociatedObjectId)).ToListAsync();
                List<Entity> relatedTermEntities = await ctx.Entity.Include(entity => entity.Sources).Where(entity => entity.AssociationType == EntityAssociationType.Term && relatedTermIds.Contains(entity.AssociatedObjectId)).ToListAsync();

                //the query result will be used to asynchronously update the search index for the entities that were touched in this sync
                List<Entity> entitiesToSync = [];

                foreach (BIAsset asset in assets)
                {
                    Entity assetEntity = relatedAssetEntities.FirstOrDefault(entity => asset.Id.ToString() == entity.AssociatedObjectId);
                    entitiesToSync.Add(SyncAsset(ctx: ctx, asset: asset, assetEntity: assetEntity, relatedTermEntities: relatedTermEntities, internalSourceSystemId: internalSourceSystem.Id));
                }

                // Saving once per page gives newly created entities their database Ids before
                // those Ids are handed to the search index task below.
                await ctx.SaveChangesAsync();

                totalSyncedAssets += assets.Count;
                i++;

                // The index update is started but not awaited, so paging continues while it runs;
                // it receives only the entity ids and the context that DatabaseTask passes to the
                // lambda.
                new DatabaseTask(async (context) =>
                {
                    await new EntitySearchResultBuilder().WithDbContext(context).WithEntityIds(entitiesToSync.Select(entity => entity.Id).ToList()).AddOrUpdateAsync();
                }).RunAsync();
            }
            while (assets.Any());

            // The total counts every asset read across all pages; the final empty page adds zero.
            return totalSyncedAssets;
        }


        /// <summary>
        /// Updates or creates the Entity for one asset and replaces its term links with the asset's
        /// current terms, keeping any sources that are not terms. New entities are added to the
        /// context but not saved here.
        /// </summary>
        private static Entity SyncAsset(BiPortalDbContext ctx, BIAsset asset, Entity assetEntity, List<Entity> relatedTermEntities, int internalSourceSystemId)
        {
            // A null entity means none exists for this asset yet; the flag defers Add until the
            // entity is fully set up.
            bool persistEntity = assetEntity == null;

            if (persistEntity)
            {
                assetEntity = new Entity()
                {
                    EntityTypeId = asset.BIAssetTypeId,
                    AssociatedObjectId = asset.Id.ToString(),
                    AssociationType = EntityAssociationType.Asset,
                    SourceSystemId = internalSourceSystemId
                };
            }

            // Name and published state are copied on every run, so existing entities pick up
            // changes to the asset.
            assetEntity.Name = asset.Name;
            assetEntity.IsPublished = asset.IsPublished;

            IEnumerable<string> termObjectIds = asset.BIAssetTerms.Select(term => term.Id.ToString());
            // Only term entities already loaded for this page can be linked; a term with no Entity
            // row is skipped without error.
            List<Entity> associatedTermEntities = relatedTermEntities.Where(term => termObjectIds.Contains(term.AssociatedObjectId)).ToList();

            if (assetEntity.Sources != null)
            {
                // For example, existing sources {term A, term B, asset X} with current asset terms
                // B and C give {B, C, X}, provided an entity exists for C.
                associatedTermEntities.AddRange(assetEntity.Sources.Where(x => x.AssociationType != EntityAssociationType.Term).ToList());
            }

            // Assigning the rebuilt list drops links to terms the asset no longer has.
            assetEntity.Sources = associatedTermEntities;

            if (persistEntity)
            {
                ctx.Entity.Add(assetEntity);
            }

            return assetEntity;

        }

        #endregion Assets Logic


        #region Terms Logic

        internal static async Task SyncTermsAsync(BiPortalDbContext ctx, int termId)
        {
            await SyncTermsAsync(ctx, [termId]);
        }

        /// <summary>
        /// Builds a query over the given ids and passes it to the query overload.
        /// </summary>
        internal static Task SyncTermsAsync(BiPortalDbContext ctx, IEnumerable<int> termIds) => SyncTermsAsync(ctx, ctx.Terms.Where(term => termIds.Contains(term.Id)));

        internal static async Task SyncTermsAsync(BiPortalDbContext ctx, IQueryable<Term> termQuery)
        {
            //setting up this migration to the audit trail, we need to be able to identify existing Entities as those generated from this sync once the catalogue become public
            BIAssetType termAssetType = await ctx.BIAssetTypes.FirstOrDefaultAsync(x => x.Type == "Term");
            SourceSystem internalSourceSystem = await ctx.SourceSystems.FirstOrDefaultAsync(x => x.Type == ConnectorTypes.Internal.ToString());

            List<Term> termsToMigrate = await termQuery.ToListAsync();

            foreach (Term term in termsToMigrate)
            {
                // Each term costs its own lookup and its own save below, unlike the paged asset
                // sync.
                Entity termEntity = await ctx.Entity.Include(x => x.Sources).FirstOrDefaultAsync(x => x.AssociationType == EntityAssociationType.Term && x.AssociatedObjectId == term.Id.ToString());

                if (termEntity != null)
                {
                    termEntity.Name = term.DisplayName;
                    // Union adds the parent term's entity to the existing sources without removing
                    // any link already present.
                    termEntity.Sources = termEntity.Sources.Union(ctx.Entity.Where(x => x.AssociationType == EntityAssociationType.Term && term.ParentId.ToString() == x.AssociatedObjectId).ToList()).ToList();
                }
                else
                {
                    termEntity = new Entity()
                    {
                        Name = term.DisplayName,
                        EntityTypeId = termAssetType.Id,
                        Sources = ctx.Entity.Where(x => x.AssociationType == EntityAssociationType.Term && term.ParentId.ToString() == x.AssociatedObjectId).ToList(),
                        AssociatedObjectId = term.Id.ToString(),
                        AssociationType = EntityAssociationType.Term,
                        IsPublished = true,
                        SourceSystemId = internalSourceSystem.Id,
                        SourceItemId = string.Empty //to adhere to a type safety flaw in the schema
                    };

                    // The new entity is always published and gets the parent term's entity, if one
                    // exists, as its only source.
                    ctx.Entity.Add(termEntity);
                }

                // Saving per term makes each new entity visible to later queries in this loop, so
                // a child processed after its parent links to it; a child processed before its
                // parent's entity exists gets the link on a later run through the Union above.
                await ctx.SaveChangesAsync();
            }
        }

        internal static async Task DeleteTermsAsync(BiPortalDbContext ctx, int termId)
        {
            await DeleteEntitiesByAssociatedIdsAsync(ctx, termId.ToString(), EntityAssociationType.Term);
        }

        internal static async Task DeleteTermsAsync(BiPortalDbContext ctx, IEnumerable<int> termIds)
        {
            await DeleteEntitiesByAssociatedIdsAsync(ctx, termIds.Select(x => x.ToString()), EntityAssociationType.Term);
        }

        private static async Task DeleteEntitiesByAssociatedIdsAsync(BiPortalDbContext ctx, string associatedId, EntityAssociationType associationType)
        {
            await DeleteEntitiesByAssociatedIdsAsync(ctx, new List<string> { associatedId }, associationType);
        }

        /// <summary>
        /// Matches entities by association type and associated object id, then deletes them one at
        /// a time.
        /// </summary>
        private static async Task DeleteEntitiesByAssociatedIdsAsync(BiPortalDbContext ctx, IEnumerable<string> associatedIds, EntityAssociationType associationType)
        {
            List<Entity> entities = await ctx.Entity.Include(x => x.Sources).Include(x => x.Targets).Where(x => x.AssociationType == associationType && associatedIds.Contains(x.AssociatedObjectId)).ToListAsync();

            foreach (Entity entity in entities)
            {
                // Link collections are cleared and saved in their own call before the entity's
                // removal is saved, giving two saves per entity.
                entity.Sources.Clear();
                entity.Targets.Clear();
                await ctx.SaveChangesAsync();
                ctx.Entity.Remove(entity);
                await ctx.SaveChangesAsync();
            }
        }

        private static async Task DeleteEntitiesAsync(BiPortalDbContext ctx, int id)
        {
            await DeleteEntitiesAsync(ctx, new List<int> { id });
        }

        /// <summary>
        /// Unlike the associated-id overload, this one removes every matched entity and saves once
        /// for the whole batch.
        /// </summary>
        private static async Task DeleteEntitiesAsync(BiPortalDbContext ctx, IEnumerable<int> ids)
        {
            List<Entity> entities = await ctx.Entity.Include(x => x.Sources).Include(x => x.Targets).Where(x => ids.Contains(x.Id)).ToListAsync();

            foreach (Entity entity in entities)
            {
                entity.Sources.Clear();
                entity.Targets.Clear();
                ctx.Entity.Remove(entity);
            }

            await ctx.SaveChangesAsync();
        }

        #endregion Terms logic


        #region Jobs

        /// <summary>
        /// DisplayName sets the label shown for this job.
        /// </summary>
        [DisplayName("Reconcile BI Catalogue to DG Catalogue")]
        public static void RunGlossarySync()
        {
            // The method returns as soon as the task is started; terms are reconciled before
            // assets inside it.
            new DatabaseTask(async (BiPortalDbContext ctx) =>
            {
                await ReconcileTermsAsync(ctx);
                await ReconcileAssetsAsync(ctx);
            }).RunAsync();
        }

        private static async Task ReconcileTermsAsync(BiPortalDbContext ctx)
        {
            // Only terms whose term set is flagged as a glossary take part in reconciliation.
            IQueryable<Term> termQuery = ctx.Terms.Include(x => x.TermSet).Where(x => x.TermSet.IsGlossary == true);

            // clear glossary terms that have been deleted or unattached from the glossary term set
            IQueryable<string> termIds = termQuery.Select(x => x.Id.ToString());
            // Any term entity whose associated id is not among current glossary terms is removed,
            // which covers both deleted terms and terms whose set is no longer a glossary.
            IQueryable<int> removalCandidateIds = ctx.Entity.Where(x => x.AssociationType == EntityAssociationType.Term && !termIds.Contains(x.AssociatedObjectId)).Select(x => x.Id);
            await DeleteEntitiesAsync(ctx, removalCandidateIds);

            // sync glossary terms
            await SyncTermsAsync(ctx, termQuery);
        }

        private static async Task ReconcileAssetsAsync(BiPortalDbContext ctx)
        {
            // clear assets that have been deleted
            IQueryable<string> assetIds = ctx.BIAssets.Select(x => x.Id.ToString());
            // Asset entities with no matching BI asset are removed, then every asset is synced
            // through the paged method.
            IQueryable<int> removalCandidateIds = ctx.Entity.Where(x => x.AssociationType == EntityAssociationType.Asset && !assetIds.Contains(x.AssociatedObjectId)).Select(x => x.Id);
            await DeleteEntitiesAsync(ctx, removalCandidateIds);
            
            // sync assets
            await SyncAssetsAsync(ctx, ctx.BIAssets);
        }

        #endregion Jobs
    }
}
