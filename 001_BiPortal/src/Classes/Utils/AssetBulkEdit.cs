/*
 * Applies one set of typed edit values (experts, tags, term sets, published flag, custom
 * attributes) to many assets at once and saves them in a single SaveChanges call. The instance
 * works as an immutable builder: each With method returns a new copy with one setting replaced,
 * and UpdateAsync uses whatever context, asset ids and values were set. UpdateAsync loads the
 * assets and the lookup rows the values refer to, then applies every value to every asset in
 * order. After saving, it re-applies managed tag settings on a separate database task and syncs
 * the edited assets with the glossary.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using BiPortal.Classes.DataGlossary;
using BiPortal.Models;
using BiPortal.Models.DTOs.Assets;
using BiPortal.Models.Entities;
using BiPortal.Models.Enums;
using Newtonsoft.Json;

namespace BiPortal.Classes.Utils
{
    public class AssetBulkEdit
    {
        /// <summary>
        /// May be null; UpdateAsync then creates its own context.
        /// </summary>
        private readonly BiPortalDbContext dbContext;
        private readonly IEnumerable<int> assetIds;
        private readonly IEnumerable<AssetBulkEditValueDto> assetBulkEditValues;

        private AssetBulkEdit(
            BiPortalDbContext dbContext,
            IEnumerable<int> assetIds,
            IEnumerable<AssetBulkEditValueDto> assetBulkEditValues)
        {
            this.dbContext = dbContext;
            this.assetIds = assetIds;
            this.assetBulkEditValues = assetBulkEditValues;
        }

        /// <summary>
        /// Starts with no context and empty id and value lists, so UpdateAsync with no further
        /// setup loads no assets and changes nothing.
        /// </summary>
        public AssetBulkEdit() : this(null, new List<int>(), new List<AssetBulkEditValueDto>())
        {
        }

        /// <summary>
        /// Returns a new instance and leaves the current one unchanged, so a partly configured
        /// builder can be reused.
        /// </summary>
        public AssetBulkEdit WithContext(BiPortalDbContext dbContext) =>
            new AssetBulkEdit(dbContext, this.assetIds, this.assetBulkEditValues);
        public AssetBulkEdit WithAssets(IEnumerable<int> assetIds) =>
            new AssetBulkEdit(this.dbContext, assetIds, this.assetBulkEditValues);
        public AssetBulkEdit WithValues(IEnumerable<AssetBulkEditValueDto> assetBulkEditValues) =>
            new AssetBulkEdit(this.dbContext, this.assetIds, assetBulkEditValues);

        public async Task<IEnumerable<BIAsset>> UpdateAsync(Guid? updatedBy)
        {
            BiPortalDbContext context = this.dbContext ?? new BiPortalDbContext();
            ManagedTagsUtility tagsUtility = new ManagedTagsUtility(context, false);
            List<BIAsset> assets = await context.BIAssets
                .Include(asset => asset.BIAssetTerms)
                .Include(asset => asset.BIAssetTags)
                .Where(asset => this.assetIds.Contains(asset.Id))
                .ToListAsync();

            // Term sets are matched by display name against each value's Label, and terms by
            // display name against the value's Values.
            IEnumerable<AssetBulkEditValueDto> termsetValues = this.assetBulkEditValues.Where(val => val.Type == "Termsets");
            IEnumerable<string> termSetDisplayNames = termsetValues.Select(val => val.Label);
            IEnumerable<string> termValues = termsetValues.SelectMany(val => val.Values);
            List<TermSet> termSets = await context.TermSets
                .Where(termSet => termSetDisplayNames.Contains(termSet.DisplayName))
                .ToListAsync();
            List<Term> terms = await context.Terms
                .Where(term => termValues.Contains(term.DisplayName))
                .ToListAsync();

            // Entity links to assets through the asset id in string form, so the ids are converted
            // before matching.
            IEnumerable<string> objectIds = this.assetIds.Select(asset => asset.ToString());
            IEnumerable<Entity> entities = null;
            // Entities are loaded only when a CustomAttributes value is present.
            if (this.assetBulkEditValues.Any(val => val.Type == "CustomAttributes"))
            {
                entities = await context.Entity
                    .Include(entity => entity.BIAssetType.CustomAttributeTypes)
                    .Include("CustomAttributes.CustomAttributeType")
                    .Where(entity => entity.AssociationType == EntityAssociationType.Asset)
                    .Where(entity => objectIds.Contains(entity.AssociatedObjectId))
                    .ToListAsync();
            }

            SourceSystem sourceSystem = await context.SourceSystems.FirstOrDefaultAsync(x => x.Type == ConnectorTypes.Internal.ToString());

            // True when any Published value is "false"; bool.Parse accepts "true" or "false" in
            // any letter case and throws on any other text.
            bool unpublishAssetChildren = this.assetBulkEditValues.Any(val => val.Type == "Published" && !bool.Parse(val.Values.First()));

            ICollection<Tag> biAssetTags = null;

            foreach (BIAsset asset in assets)
            {
                // With an unpublish request, an asset that is currently published is only
                // unpublished, and all other edits are skipped for it. For values [Published
                // "false", Tags "a"], a published asset just becomes unpublished, while an
                // unpublished one gets tag "a" and is set unpublished again.
                if (unpublishAssetChildren && asset.IsPublished)
                {
                    asset.IsPublished = false;
                    continue;
                }
                // When any requested term set exists, the asset's existing terms are cleared, so
                // term edits replace the asset's terms rather than add to them.
                if (termSets.Any())
                {
                    asset.BIAssetTerms = new List<Term>();
                }

                foreach (AssetBulkEditValueDto value in this.assetBulkEditValues)
                {
                    switch (value.Type)
                    {
                        case "Experts":
                            asset.Experts = JsonConvert.SerializeObject(value.Values);
                            break;
                        case "Tags":
                            // Tags are validated and created once, from the first Tags value, and
                            // the same collection is then given to every asset.
                            if (biAssetTags == null)
                            {
                                foreach (string tagValue in value.Values)
                                {
                                    XssResult result = XssHelper.IsXssSafe(tagValue);
                                    if(!result.IsSafe)
                                    {
                                        throw new Exception($"Asset contains potential cross-site scripting. {result.Error}");
                                    }
                                }

                                biAssetTags = await tagsUtility.CreateTagListAsync(value.Values, updatedBy);
                            }
                            asset.BIAssetTags = biAssetTags;
                            break;
                        case "Termsets":
                            TermSet termSet = termSets.First(termset => termset.DisplayName == value.Label);
                            // A term is added only when both its term set name equals the Label
                            // and its name is among the Values. For Label "Region" and Values
                            // ["East"], a term "East" in set "Sales" is not added.
                            IEnumerable<Term> termsInTermset = terms.Where(term => term.TermSet.DisplayName == value.Label && value.Values
                               .Contains(term.DisplayName));
                            foreach (Term term in termsInTermset)
                            {
                                asset.BIAssetTerms.Add(term);
                            }
                            break;
                        case "Published":
                            asset.IsPublished = bool.Parse(value.Values.First());
                            break;
                        case "CustomAttributes":
                            // Ensure there is a complete list of custom attributes for an asset
                            Entity entity = entities.First(entity => entity.AssociatedObjectId == asset.Id.ToString());
                            ICollection<CustomAttribute> customAttributes = entity.CustomAttributes ?? new List<CustomAttribute>();
                            // Existing attributes of the edited type are replaced as a whole, so
                            // the new Values become the full list for that type.
                            List<CustomAttribute> attributesToRemove = customAttributes
                                .Where(val => val.CustomAttributeType?.Name == value.Label).ToList();
                            int customAttributeTypeId = entity.BIAssetType.CustomAttributeTypes
                                .First(customAttributeType => customAttributeType.Name == value.Label).Id;
                            foreach (CustomAttribute customAttribute in attributesToRemove)
                            {
                                customAttributes.Remove(customAttribute);
                                // Marking the entry Deleted makes SaveChanges delete these rows,
                                // rather than only removing them from the collection.
                                context.Entry(customAttribute).State = EntityState.Deleted;
                            }

                            // Each value becomes its own attribute row, so two Values give two
                            // rows of the same type.
                            foreach (string customValue in value.Values)
                            {
                                customAttributes.Add(new CustomAttribute
                                    {
                                        CustomAttributeTypeId = customAttributeTypeId,
                                        EntityId = entity.Id,
                                        Value = customValue,
                                        SourceSystemId = sourceSystem.Id,
                                        SourceItemId = string.Empty
                                    }
                                );
                            }
                            entity.CustomAttributes = customAttributes;
                            break;
                        default:
                            // The exception is thrown before SaveChanges, so no edit from this
                            // call is saved.
                            throw new ArgumentException($"The provided bulk edit type of '{value.Type}' is invalid.");
                    }
                }
            }

            // One save commits every asset, term, tag and custom attribute change made above.
            await context.SaveChangesAsync();

            // The managed tag step gets its own context from DatabaseTask, separate from the one
            // used for the edits.
            new DatabaseTask(async (BiPortalDbContext tagDb) =>
            {
                ManagedTagsUtility managedTagsUtility = new ManagedTagsUtility(tagDb, false);
                await managedTagsUtility.ApplyManagedTagSettingsAsync();
            }).RunAsync();
            // Runs after the save, so the sync works with the committed values.
            await GlossarySync.SyncAssetsAsync(context, this.assetIds);

            // Returns the assets as edited, including any that were only unpublished.
            return assets;
        }
    }
}
