using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq.Expressions;
using BiPortal.Models;
using BiPortal.Models.Entities;
using BiPortal.Models.Extensions;
using BiPortal.Models.DTOs.Tags;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using BiPortal.Classes.Notifications;
using BiPortal.Classes.Notifications.Types;
using BiPortal.Classes.DirectoryServices;
using BiPortal.Classes.Security;

namespace BiPortal.Classes.Utils
{
    /// <summary>
    /// A helper class containing tag operations
    /// </summary>
    public class ManagedTagsUtility
    {
        private readonly BiPortalDbContext dbContext;
        private readonly bool includeAssets;

        public ManagedTagsUtility(BiPortalDbContext dbContext, bool includeAssets = false)
        {
            this.dbContext = dbContext;
            this.includeAssets = includeAssets;
        }

        public IQueryable<Tag> BaseTagQuery
        {
            get
            {
                IQueryable<Tag> tagsQuery = dbContext.Tags.OrderBy(tag => tag.Value);

                if (includeAssets)
                {
                    tagsQuery = tagsQuery.Include(tag => tag.Assets);
                }

                return tagsQuery;
            }
        }

        /// <summary>
        /// Check if user is an administrator or tag manager
        /// </summary>
        /// <param name="userId">guid of the user</param>
        /// <returns>boolean</returns>
        public async Task<bool> CheckApprovalPermissionsAsync(Guid userId)
        {
            IDirectoryActions directoryServices = DirectoryServicesFactory.GetActions();
            List<UserOrGroup> guids = await directoryServices.GetObjectsByObjectIds(new List<string> { userId.ToString() });
            bool isAdmin = await BipAuthorizeHandler.CheckRoleFromDbAsync(dbContext, guids.Select(val => val.ObjectId), Models.Enums.RoleTypes.Administrator);
            bool isTagManager = await BipAuthorizeHandler.CheckRoleFromDbAsync(dbContext, guids.Select(val => val.ObjectId), Models.Enums.RoleTypes.TagManager);

            return isAdmin || isTagManager;
        }

        /// <summary>
        /// Gets the tag casing behaviour from the database
        /// </summary>
        /// <returns>Tag Casing Behaviour</returns>
        public async Task<Models.Enums.TagCasingBehaviour> GetTagCasingBehaviourAsync()
        {
            // Missing or unparsable setting throws rather than falling back, so every tag lookup
            // depends on this row existing.
            SystemInstance setting = await dbContext.SystemInstance.FirstOrDefaultAsync(systemInstance => systemInstance.Name == "ManagedTagsCasingBehaviour");

            if (setting == null)
                throw new Exception("'ManagedTagsCasingBehaviour' not found in SystemInstance table.");

            if (!Enum.TryParse(setting.Value, out Models.Enums.TagCasingBehaviour result))
                throw new Exception($"Invalid value for 'ManagedTagsCasingBehaviour' of '{setting.Value}'");

            return result;
        }

        /// <summary>
        /// Gets the tag submission behaviour from the database
        /// </summary>
        /// <returns>Tag Submission Behaviour</returns>
        public async Task<Models.Enums.TagSubmissionBehaviour> GetTagSubmissionBehaviourAsync()
        {
            SystemInstance setting = await dbContext.SystemInstance.FirstOrDefaultAsync(systemInstance => systemInstance.Name == "ManagedTagsSubmissionBehaviour");

            if (setting == null)
                throw new Exception("'ManagedTagsSubmissionBehaviour' not found in SystemInstance table.");

            if (!Enum.TryParse(setting.Value, out Models.Enums.TagSubmissionBehaviour result))
                throw new Exception($"Invalid value for 'ManagedTagsSubmissionBehaviour' of '{setting.Value}'");

            return result;
        }

        /// <summary>
        /// Gets the tag by its Id
        /// </summary>
        /// <param name="id">tag Id</param>
        /// <returns>Tag</returns>
        public async Task<Tag> GetTagByIdAsync(int id)
        {
            return await dbContext.Tags.FindAsync(id);
        }

        /// <summary>
        /// Gets the first Tag with the given in the dbContext that matches the criteria
        /// </summary>
        /// <remarks>
        /// The Tag query is run in the database as insensitive by default, this is because that would be the most
        /// efficient way of running the query. Meaning that if the database is insensitive and it returns null, it is
        /// the correct result. If the database is sensitive and its result is not null, then the results are manually
        /// compared to find an exact match.
        /// </remarks>
        /// <param name="value">The tag string value</param>
        /// <returns>The Tag from the database context</returns>
        public async Task<Tag> GetTagByValueAsync(string value)
        {
            Models.Enums.TagCasingBehaviour tagCasingBehaviour = await GetTagCasingBehaviourAsync();
            StringComparison comparisonType = ManagedTagExtensions.GetComparisonType(tagCasingBehaviour);
            switch (tagCasingBehaviour)
            {
                case Models.Enums.TagCasingBehaviour.Sensitive:
                    // The database collation may ignore case, so candidates are filtered again in
                    // memory with the exact comparison.
                    List<Tag> possibleTags = await BaseTagQuery.Where(tag => tag.Value == value).ToListAsync();
                    foreach (var tag in possibleTags)
                    {
                        if (value.Equals(tag.Value, comparisonType))
                        {
                            return tag;
                        }
                    }
                    return null;
                case Models.Enums.TagCasingBehaviour.Insensitive:
                default:
                    // Relies on the database collation; the first match in Value order is
                    // returned.
                    return await BaseTagQuery.FirstOrDefaultAsync(tag => tag.Value == value);
            }
        }

        /// <summary>
        /// Import legacy tags into the relational Tag structure in the database
        /// </summary>
        /// <returns></returns>
        public async Task MigrateLegacyTagsToRelationalSystemAsync()
        {
            SourceSystem internalSourceSystem = await dbContext.SourceSystems.GetInternalSourceSystemAsync();

            Models.Enums.TagCasingBehaviour casingBehaviour = await GetTagCasingBehaviourAsync();

            // Assets whose legacy Tags hold a JSON string array are converted; one new Tag per
            // entry, even if a tag with that value already exists.
            List<BIAsset> assets = await dbContext.BIAssets.Where(asset => !String.IsNullOrEmpty(asset.Tags)).ToListAsync();
            foreach (BIAsset asset in assets)
            {
                IEnumerable<Tag> newTags = JsonConvert.DeserializeObject<IEnumerable<string>>(asset.Tags).Select(tag => new Tag
                {
                    Assets = new List<BIAsset> { asset },
                    IsPublished = true,
                    SourceSystemId = internalSourceSystem.Id,
                    Value = tag,
                    IsNotified = true
                });

                // Clearing the legacy field keeps a second run from importing the same tags again;
                // all changes are saved in one call at the end.
                asset.Tags = null;
                dbContext.Tags.AddRange(newTags);

            }
            await dbContext.SaveChangesAsync();
        }

        /// <summary>
        /// If MT Settings Change, merge duplicate tags into a single tag
        /// </summary>
        public async Task ApplyManagedTagSettingsAsync()
        {
            Models.Enums.TagCasingBehaviour casingBehaviour = await GetTagCasingBehaviourAsync();

            //Removing Duplicated tags
            IEqualityComparer<string> comparer = casingBehaviour.GetEqualityComparer();
            // Loads every tag with its assets into memory; cost grows with the whole tag table.
            List<Tag> allTags = await dbContext.Tags
                .Include(tag => tag.Assets)
                .ToListAsync(); // Load all tags with their Assets

            // Under an insensitive comparer, "Sales" and "sales" fall into one group and are
            // merged.
            List<IGrouping<string, Tag>> tagGroups = allTags
                .GroupBy(val => val.Value, comparer: comparer)
                .ToList(); // Group tags by their Value, using the casing behaviour's comparer

            foreach (IGrouping<string, Tag> group in tagGroups)
            {
                List<Tag> tags = group.ToList(); // Convert the group to a list

                if (tags.Count > 1)
                {
                    // Choose the tag to include (the first one, for example)
                    Tag tagToInclude = tags.First();

                    // Get the tags to remove
                    IEnumerable<Tag> tagsToRemove = tags.Skip(1);
                    // Assets are moved to the surviving tag before the others are removed, so
                    // asset links are not lost.
                    IEnumerable<BIAsset> otherAssets = tagsToRemove.SelectMany(tag => tag.Assets);
                    // Merge assets from tags to remove to the tag to include
                    foreach (BIAsset asset in otherAssets)
                        tagToInclude.Assets.Add(asset);

                    // Remove the other tags
                    dbContext.Tags.RemoveRange(tagsToRemove);
                }
            }
            await dbContext.SaveChangesAsync();

            Models.Enums.TagSubmissionBehaviour submissionBehaviour = await GetTagSubmissionBehaviourAsync();
            // Under AcceptAll, any tags still awaiting approval are published once settings are
            // applied.
            bool shouldPublish = submissionBehaviour == Models.Enums.TagSubmissionBehaviour.AcceptAll
                && await dbContext.Tags.AnyAsync(tag => !tag.IsPublished);
            if (shouldPublish)
            {
                List<Tag> unpublishedTags = await dbContext.Tags.Where(tag => !tag.IsPublished).ToListAsync();
                foreach (Tag tag in unpublishedTags)
                {
                    tag.IsPublished = true;
                }
                await dbContext.SaveChangesAsync();
            }
        }

        /// <summary>
        /// Adds tag to the database and returns tagDto.
        /// </summary>
        /// <param name="tagDto">tag object</param>
        /// <param name="createdBy">guid of the user</param>
        /// <returns>Tag DTO</returns>
        public async Task<TagDto> AddTagAsync(TagDto tagDto, Guid? createdBy)
        {
            SourceSystem internalSourceSystem = await dbContext.SourceSystems.GetInternalSourceSystemAsync();

            Tag tagModel = new Tag
            {
                Value = tagDto.Value,
                IsPublished = tagDto.IsPublished,
                IsNotified = false,
                SourceSystemId = internalSourceSystem.Id,
                CreatedBy = createdBy
            };

            dbContext.Tags.Add(tagModel);

            await dbContext.SaveChangesAsync();

            // Id is only known after SaveChangesAsync assigns it.
            tagDto.Id = tagModel.Id;

            return tagDto;
        }

        /// <summary>
        /// Create list of new and related tags with given tagValues
        /// </summary>
        /// <param name="tagValues">string list of tags</param>
        /// <param name="createdBy">guid of the user</param>
        /// <returns></returns>
        public async Task<List<Tag>> CreateTagListAsync(IEnumerable<string> tagValues, Guid? createdBy = null)
        {
            List<Tag> result = new List<Tag>();
            int internalSourceSystemId = (await dbContext.SourceSystems.GetInternalSourceSystemAsync()).Id;
            Models.Enums.TagSubmissionBehaviour submissionBehaviour = await GetTagSubmissionBehaviourAsync();

            Models.Enums.TagCasingBehaviour casingBehaviour = await GetTagCasingBehaviourAsync();
            StringComparison comparisonType = ManagedTagExtensions.GetComparisonType(casingBehaviour);

            // Tags are published unless admin approval is required, in which case only
            // administrators or tag managers publish directly; a null createdBy never qualifies.
            bool isPublished = submissionBehaviour != Models.Enums.TagSubmissionBehaviour.RequireAdminApproval
                               || createdBy.HasValue && await CheckApprovalPermissionsAsync(createdBy.Value);
            // Database-side match uses the collation; the exact comparison below picks the
            // matching row.
            List<Tag> relatedTags = await dbContext.Tags.Where(tag => tagValues.Contains(tag.Value)).ToListAsync();
            foreach (string tagValue in tagValues)
            {
                // Duplicate values in tagValues, by the casing rule, yield one entry; an existing
                // tag is reused over a new one.
                if (!result.Any(tag => String.Equals(tag.Value, tagValue, comparisonType)))
                {
                    Tag relatedTag = relatedTags.FirstOrDefault(tag => string.Equals(tag.Value, tagValue, comparisonType));
                    Tag currentTag = new Tag
                    {
                        Value = tagValue,
                        IsPublished = isPublished,
                        SourceSystemId = internalSourceSystemId,
                        CreatedBy = createdBy,
                        IsNotified = false
                    };

                    result.Add(relatedTag ?? currentTag);
                }
            }

            return result;
        }

        /// <summary>
        /// Merge asset tags and new tags into unique Tag list.
        /// </summary>
        /// <remarks>
        /// When Merging the existing tags are prioritized over the new tags.
        /// We need to demand that the asset that's passed in has it's tags list included,
        /// it can be checked by checking if BIAssetTags is not equal to null as the first EF call will set it to null.
        /// </remarks>
        /// <param name="asset">asset entity</param>
        /// <param name="tagValues">new tags list</param>
        /// <param name="userId">id of user</param>
        /// <returns>asset entity with merged tags</returns>
        /// <exception cref="ArgumentException">Thrown if the BIAsset does not have the BIAssetTags included</exception>
        public async Task<BIAsset> MergeAssetTagsAsync(BIAsset asset, IEnumerable<string> tagValues, Guid userId)
        {
            // BIAssetTags being null means the tags were not loaded, and replacing them would drop
            // links.
            if (asset.BIAssetTags == null)
            {
                throw new ArgumentException(
                    "The provided asset does not have any tags attached to it, please ensure `BIAssetTags` is included in the Asset query.",
                    "biAsset");
            }

            List<Tag> tagList = await CreateTagListAsync(tagValues, userId);

            // Pending tags added by other users are kept when a user without approval rights edits
            // the asset, so they cannot remove them.
            List<Tag> unpublishedTags = asset.BIAssetTags
                .Where(tag => !tag.IsPublished && (tag.CreatedBy != null && tag.CreatedBy != userId)).ToList();
            if (unpublishedTags.Any() && !await CheckApprovalPermissionsAsync(userId))
            {
                tagList.AddRange(unpublishedTags);
            }

            // Replaces the whole tag set; tags absent from tagValues and not kept above are
            // detached.
            asset.BIAssetTags = tagList;

            return asset;
        }

        /// <summary>
        /// Opens its own context, so it can run outside a request.
        /// </summary>
        public static async Task SendTagPublishNotificationAsync()
        {
            using BiPortalDbContext dbContext = new BiPortalDbContext();
            List<Tag> resultTags = await dbContext.Tags
                .Where(tag => !tag.IsNotified || !tag.IsPublished)
                .ToListAsync();
            int internalSourceSystemId = (await dbContext.SourceSystems.GetInternalSourceSystemAsync()).Id;
            if (resultTags.Count > 0)
            {
                List<Tag> newTags = resultTags.Where(tag => !tag.IsNotified).ToList();
                // Tags already notified but still unpublished are reported as awaiting approval;
                // new ones are reported separately.
                List<Tag> unpublishedTags = resultTags.Where(tag => !tag.IsPublished && tag.IsNotified).ToList();

                // Running notification sent on separate thread
                _ = Task.Run(async () =>
                {
                    using TagNotification n = new TagNotification(newTags, unpublishedTags, internalSourceSystemId);
                    await n.SendNotificationsAsync();
                });

                // Marking fetched tags as Notified
                foreach (Tag tag in resultTags)
                {
                    tag.IsNotified = true;
                }
                await dbContext.SaveChangesAsync();
            }
        }
    }
}
