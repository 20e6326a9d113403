/*
 * Builds the search index rows for assets and entities and keeps the SearchResult table tidy. For
 * each asset, Setup collects a JSON document and stores it in Result.Data. The document holds the
 * asset's name, description, tags, type, the display names of whoever registered, updated and
 * published it, its experts and its terms. CreateUpdateResult handles one asset with no directory
 * cache. BackgroundBulkUpdateResults pages through all assets and shares one cache, so objects
 * already found are not fetched again. Rows are matched on source id and type, then added or have
 * their Data overwritten, and a cleanup job deletes duplicate and orphaned rows.
 */
using BiPortal.Classes.DirectoryServices;
using BiPortal.Classes.Utils;
using BiPortal.Models;
using BiPortal.Models.DTOs;
using BiPortal.Models.Entities;
using BiPortal.Models.Enums;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;

namespace BiPortal.Classes.Search
{
    /// <summary>
    /// One instance builds one asset's row; the bulk path creates a fresh instance per asset but
    /// passes the same cache into each.
    /// </summary>
    public class AssetSearchResult
    {
        private readonly ILogger logger;
        private readonly IDirectoryActions directoryServiceActions;
        /// <summary>
        /// Number of failed directory calls after which LoadObjectsIntoCacheAsync stops retrying
        /// and throws.
        /// </summary>
        private const int MAX_RETRY_COUNT_OBJECTS = 5;
        
        internal SearchResult Result { get; set; }
        private JObject Data { get; set; }
        private BIAsset Asset { get; set; }
        /// <summary>
        /// Shared across instances in a bulk run and filled by LoadObjectsIntoCacheAsync; when it
        /// is null, every lookup goes straight to the directory.
        /// </summary>
        public IDictionary<Guid, UserOrGroup> UserOrGroupCache { get; }

        public AssetSearchResult(IDictionary<Guid, UserOrGroup> userOrGroupCache)
        {
            logger = Log.Logger;
            directoryServiceActions = DirectoryServicesFactory.GetActions();
            UserOrGroupCache = userOrGroupCache;
        }

        /// <summary>
        /// With no cache, each lookup calls the directory directly, which is how single-asset
        /// updates run.
        /// </summary>
        public AssetSearchResult() : this(null) { }

        /// <summary>
        /// Result and Data are reset first because every Set method writes into them. Data is
        /// turned into Result.Data only after all properties are added, so anything added later
        /// would not be stored. Terms are skipped when the asset has no term collection.
        /// </summary>
        private async Task Setup(BIAsset asset, BiPortalDbContext ctx)
        {
            Asset = asset;
            Result = new SearchResult();
            Data = new JObject();

            SetBaseData();
            SetTypeData(ctx);
            await SetUserData();
            await SetExperts();
            if (asset.BIAssetTerms != null) 
            {
                SetTerms(ctx); 
            }

            Result.Data = Data.ToString();
        }

        private void SetBaseData()
        {
            // The source id together with the Asset type is the key that CreateUpdateResult,
            // DeleteResult and the cleanup SQL match on.
            Result.SourceId = Asset.Id.ToString();
            Result.SourceTypeValue = SearchResultType.Asset;
            Data.Add(new JProperty("Name", Asset.Name));
            Data.Add(new JProperty("Description", Asset.Description));
            // Tags become a JSON array of their values, e.g. tags "sales" and "kpi" give
            // ["sales","kpi"].
            Data.Add(new JProperty("Tags", Asset.BIAssetTags.Select(tag => tag.Value)));
        }

        private void SetTypeData(BiPortalDbContext ctx)
        {
            BIAssetType assetType = ctx.BIAssetTypes.FirstOrDefault(x => x.Id == Asset.BIAssetTypeId);
            if (assetType != null)
            {
                // A space joins type and subtype only when the subtype is non-empty: "Report" with
                // "Monthly" gives "Report Monthly", and with an empty subtype gives "Report".
                Data.Add(new JProperty("Type", assetType.SubType.Length > 0 ? assetType.Type + " " + assetType.SubType : assetType.Type));
                Data.Add(new JProperty("Category", assetType.Category));
            }
        }

        private async Task SetUserData()
        {
            List<string> objectIds = new List<string>();
            // An empty GUID marks an unset user and is not looked up.
            if (Asset.RegisteredBy != System.Guid.Empty)
            {
                objectIds.Add(Asset.RegisteredBy.ToString());
            }
            if (Asset.UpdatedBy.HasValue && Asset.UpdatedBy != System.Guid.Empty)
            {
                objectIds.Add(Asset.UpdatedBy.ToString());
            }
            if (Asset.PublishedBy != System.Guid.Empty)
            {
                objectIds.Add(Asset.PublishedBy.ToString());
            }

            // With no ids there is nothing to resolve, so the directory is not called.
            if (objectIds.Count == 0) return;

            // Distinct avoids asking twice for one person, e.g. when the same user both registered
            // and published the asset.
            List<UserOrGroup> results = await GetObjectsForObjectIdsAsync(objectIds.Distinct().ToList());

            // Each role is matched back to the combined results by object id; a role whose id was
            // empty or was not returned gets no property at all.
            SetUserVal(Asset.RegisteredBy, "Registered By", results);
            if (Asset.UpdatedBy.HasValue) SetUserVal((Guid)Asset.UpdatedBy, "Updated By", results);
            SetUserVal(Asset.PublishedBy, "Published By", results);
        }

        private void SetUserVal(Guid objectId, string displayName, List<UserOrGroup> results)
        {
            UserOrGroup result = results.FirstOrDefault(x => x.ObjectId == objectId);
            if (result != null) Data.Add(new JProperty(displayName, result.DisplayName));
        }

        /// <summary>
        /// Experts whose ids are not returned by the lookup are dropped, and their order follows
        /// the lookup result rather than the stored list.
        /// </summary>
        private async Task SetExperts()
        {
            // Experts is stored as a JSON array of object id strings; a null value counts as an
            // empty list, and a non-array value fails here.
            List<string> objectIds = JsonConvert.DeserializeObject<List<string>>(Asset.Experts ?? "[]");
            if (objectIds.Count == 0) return;

            List<UserOrGroup> results = await GetObjectsForObjectIdsAsync(objectIds.Distinct().ToList());

            JArray jExperts = JArray.FromObject(results.Select(x => x.DisplayName));
            Data.Add(new JProperty("Experts", jExperts));
        }

        private void SetTerms(BiPortalDbContext ctx)
        {
            List<string> terms = new List<string>();

            TermSets termSetTools = new TermSets();
            // Every BIAssetTerms item is folded, starting from an empty list, into one list of
            // tagged term sets through ConvertTermsToTaggedTermSets.
            List<TaggedTermSet> taggedTermSets = Asset.BIAssetTerms.Aggregate(new List<TaggedTermSet>(), (current, item) => termSetTools.ConvertTermsToTaggedTermSets(current, item));

            // All terms are read once and then filtered in memory for each term set.
            var allTerms = ctx.Terms.ToList();

            foreach (TaggedTermSet taggedTermSet in taggedTermSets)
            {
                // A term matches only when both its term set and its id match, so equal ids in
                // different term sets stay apart.
                IEnumerable<Term> matchedTerms = allTerms.Where(x => x.TermSetId == taggedTermSet.TermSet && taggedTermSet.Terms.Contains(x.Id));   
                foreach (Term term in matchedTerms)
                {
                    // Display names are deduplicated across term sets and keep first-seen order.
                    if (!terms.Contains(term.DisplayName))
                    {
                        terms.Add(term.DisplayName);
                    }
                }
            }

            Data.Add(new JProperty("Terms", JArray.FromObject(terms)));
        }

        /// <summary>
        /// Without a cache this is a plain directory call. With one, ids not yet cached are fetched
        /// and stored, and the answer is then read from the cache. Ids must be GUID strings, as
        /// Guid.Parse throws on anything else.
        /// </summary>
        private async Task<List<UserOrGroup>> GetObjectsForObjectIdsAsync(List<string> objectIds)
        {
            //Don't bother querying cache if not bulk loading.
            if (UserOrGroupCache == null) return await directoryServiceActions.GetObjectsByObjectIdsBackgroundTask(objectIds);

            // This is a lazy sequence, so the strings are parsed again each time it is enumerated
            // below.
            IEnumerable<Guid> objectGuids = objectIds.Select(obj => Guid.Parse(obj));

            //Load objects that don't exist in cache in directory.
            List<string> newObjects = objectGuids.Where(objectId => !UserOrGroupCache.ContainsKey(objectId)).Select(objectId => objectId.ToString()).ToList();
            if (newObjects.Any()) await LoadObjectsIntoCacheAsync(newObjects);


            //Load data from cache and log any GUIDs which do not exist in directory.
            List<UserOrGroup> userOrGroups = UserOrGroupCache.Where(x => objectGuids.Contains(x.Key)).Select(x => x.Value).ToList();
            // Ids the directory did not return are never cached, so later calls look them up
            // again; here they are only logged.
            List<Guid> missingGuids = objectGuids.Where(x => !userOrGroups.Select(y => y.ObjectId).Contains(x)).ToList();

            Log.Logger.Debug("AssetSearchResult log from method GetObjectsForObjectIdsAsync");
            Log.Logger.Debug("{0} guids missing from cache or directory call: {1}", missingGuids.Count, string.Join(", ", missingGuids));

            return userOrGroups;
        }

        /// <summary>
        /// The first four failed calls are logged and each is followed by a 10-second wait, and the
        /// fifth failure is thrown with the last error inside. Returned objects are written into
        /// the cache by ObjectId and replace any earlier entry.
        /// </summary>
        private async Task<List<UserOrGroup>> LoadObjectsIntoCacheAsync(List<string> objectIds)
        {
            int retryCount = 0;
            List<UserOrGroup> results = null;
            do
            {
                try
                {
                    results = await directoryServiceActions.GetObjectsByObjectIdsBackgroundTask(objectIds);
                }
                catch (Exception ex)
                {
                    retryCount++;
                    if (retryCount != MAX_RETRY_COUNT_OBJECTS)
                    {
                        logger.Error(ex, $"Unable to load users and groups for search results (Attempt {retryCount}/ {MAX_RETRY_COUNT_OBJECTS})");
                    }
                    else
                    {
                        throw new Exception($"Unable to load users and groups for search results after {MAX_RETRY_COUNT_OBJECTS} attempts.", ex);
                    }
                    await Task.Delay(TimeSpan.FromSeconds(10));
                }
            } while (results == null);

            foreach(UserOrGroup objectUserGroup in results)
            {
                UserOrGroupCache[objectUserGroup.ObjectId] = objectUserGroup;
            }

            return results;
        }

        /// <summary>
        /// Removes the first Asset row with this source id, if there is one; SaveChangesAsync runs
        /// either way.
        /// </summary>
        internal static async Task DeleteResult(int assetId, BiPortalDbContext ctx)
        {
            SearchResult assetSearchResult = ctx.SearchResults.FirstOrDefault(x => x.SourceId == assetId.ToString() && x.SourceType == SearchResultType.Asset.ToString());
            if (assetSearchResult != null)
            {
                ctx.SearchResults.Remove(assetSearchResult);
            }
            await ctx.SaveChangesAsync();
        }

        /// <summary>
        /// Builds the row without a cache. An existing row gets only its Data replaced and keeps
        /// its other fields; otherwise the new row is added.
        /// </summary>
        internal static async Task CreateUpdateResult(BIAsset asset, BiPortalDbContext ctx)
        {
            AssetSearchResult assetResult = new AssetSearchResult();
            await assetResult.Setup(asset, ctx);

            SearchResult existingResult = ctx.SearchResults.FirstOrDefault(x => x.SourceId == asset.Id.ToString() && x.SourceType == SearchResultType.Asset.ToString());
            if (existingResult == null)
            {
                ctx.SearchResults.Add(assetResult.Result);
            }
            else
            {
                existingResult.Data = assetResult.Result.Data;
            }
            await ctx.SaveChangesAsync();
        }

        /// <summary>
        /// Reads assets 1000 at a time with tags and terms loaded, and keeps one cache for the
        /// whole run. Each page's existing rows come from one query and changes are saved once per
        /// page. The loop stops after an empty page, e.g. 2500 assets give pages of 1000, 1000, 500
        /// and then 0.
        /// </summary>
        public static async Task BackgroundBulkUpdateResults()
        {
            int pageNumber = 0;
            Dictionary<Guid, UserOrGroup> userGroupCache = new Dictionary<Guid, UserOrGroup>();

            using BiPortalDbContext ctx = new BiPortalDbContext();
            // Entity Framework needs an ordering before Skip, and ordering by Id keeps the pages
            // from overlapping.
            var baseQuery = ctx.BIAssets.Include(x => x.BIAssetTags).Include(x => x.BIAssetTerms).OrderBy(x => x.Id);

            IList<BIAsset> assets;
            do
            {
                assets = await baseQuery.Skip(pageNumber * 1000).Take(1000).ToListAsync();
                var assetSourceIds = assets.Select(asset => asset.Id.ToString()).ToList();
                // Kept as a plain string local so the query compares against a string value.
                var searchResultTypeAsset = SearchResultType.Asset.ToString();
                List<SearchResult> existingResults = await ctx.SearchResults.Where(searchResult => (searchResult.SourceType == searchResultTypeAsset) 
                                                                        && assetSourceIds.Contains(searchResult.SourceId)).ToListAsync();

                foreach (BIAsset asset in assets)
                {
                    AssetSearchResult assetResult = new AssetSearchResult(userGroupCache);
                    await assetResult.Setup(asset, ctx);

                    // Matched against the rows already loaded for this page instead of querying
                    // once per asset.
                    SearchResult existingResult = existingResults.FirstOrDefault(x => x.SourceId == asset.Id.ToString());

                    if (existingResult == null)
                    {
                        ctx.SearchResults.Add(assetResult.Result);
                    }
                    else
                    {
                        existingResult.Data = assetResult.Result.Data;
                    }
                }
                await ctx.SaveChangesAsync();
                pageNumber++;
            }
            while (assets.Any());
        }

        /// <summary>
        /// Rebuilds the row of every entity one by one and saves after each.
        /// </summary>
        public static async Task BackgroundBulkUpdateEntityResults()
        {
            using BiPortalDbContext ctx = new BiPortalDbContext();
            List<Entity> entities = await ctx.Entity.ToListAsync();

            foreach(Entity entity in entities)
            {
                // An entity's entry is built as the entity search builds it, under the Entity source type.
                SearchResult entityResult = (await new EntitySearchResultBuilder().WithDbContext(ctx).WithEntityIds(new[] { entity.Id }).BuildAsync()).Single();

                // Single above throws unless the builder returns exactly one result for the id.
                SearchResult existingResult = ctx.SearchResults.FirstOrDefault(x => x.SourceId == entity.Id.ToString() && x.SourceType == SearchResultType.Entity.ToString());

                if (existingResult == null)
                {
                    ctx.SearchResults.Add(entityResult);
                }
                else
                {
                    existingResult.Data = entityResult.Data;
                }
                await ctx.SaveChangesAsync();
            }
        }

        /// <summary>
        /// The join conditions pair each row with its asset or entity; the WHERE clause keeps
        /// rows of that source type whose asset or entity no longer exists.
        /// </summary>
        private static string CLEANUP_EMPTY_ASSETS = @"DELETE sr 
                                                        FROM SearchResult sr 
                                                        LEFT JOIN BIAsset a 
	                                                        ON a.Id = sr.SourceId
	                                                        AND sr.SourceType = 'Asset'
                                                        WHERE sr.SourceType = 'Asset' AND a.Id IS NULL";
        /// <summary>
        /// Does the same as the asset cleanup for rows of the Entity type.
        /// </summary>
        private static string CLEANUP_EMPTY_ENTITIES = @"DELETE sr 
                                                        FROM SearchResult sr 
                                                        LEFT JOIN Entity e 
	                                                        ON e.Id = sr.SourceId
	                                                        AND sr.SourceType = 'Entity'
                                                        WHERE sr.SourceType = 'Entity' AND e.Id IS NULL";
        /// <summary>
        /// Keeps only the highest Id in each group of source id and type, e.g. three rows for one
        /// asset with Ids 4, 9 and 12 leave only 12.
        /// </summary>
        private static string REMOVE_SEARCH_DUPLICATES = @"DELETE FROM [SearchResult] 
                                                                WHERE [Id] NOT IN (
	                                                                SELECT MAX(Id) 
	                                                                FROM SearchResult 
	                                                                GROUP BY SourceId, SourceType
                                                                )";
        /// <summary>
        /// Duplicates are removed first and orphaned asset and entity rows after. A failure is
        /// logged rather than thrown, and it skips the statements still left.
        /// </summary>
        public static async Task BackgroundCleanupSearchResults()
        {
            try
            {
                using BiPortalDbContext ctx = new BiPortalDbContext();
                await ctx.Database.ExecuteSqlCommandAsync(REMOVE_SEARCH_DUPLICATES);
                await ctx.Database.ExecuteSqlCommandAsync(CLEANUP_EMPTY_ASSETS);
                await ctx.Database.ExecuteSqlCommandAsync(CLEANUP_EMPTY_ENTITIES);
            }
            catch(Exception ex)
            {
                Log.Logger.Error(ex, $"Unable to run asset search result cleanup ({ex.Message})");
            }
        }
    }
}
