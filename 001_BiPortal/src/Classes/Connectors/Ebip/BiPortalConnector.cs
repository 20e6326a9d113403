/*
 * Pulls records from a bridge reader for one source system, batch by batch. It upserts them as
 * local entities and reconciles each entity set, then returns the summed row counts. Imported
 * records arrive carrying the source system's ids in their foreign-key fields. Each step rewrites
 * these to local ids by matching the string form of the source id against the SourceItemId of
 * records already imported, so the steps must run in the order Run calls them. For example, a
 * source asset-type id of 7 becomes the local Id of the BIAssetType whose SourceItemId is "7".
 * Tile configs stored as JSON get the same id rewriting inside their query strings and fields.
 */
using BiPortal.Models.Entities;
using BiPortal.Models.Enums;
using Microsoft.Data.SqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Migrations;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using BiPortal.Classes.DataGlossary;
using BiPortal.Models.Extensions;

namespace BiPortal.Classes.Connectors.Ebip
{
    /// <summary>
    /// Each Import method follows one pattern: read every batch from a bridge reader, remap foreign
    /// keys, call AddOrUpdateSourcedRecordsAsync, save, then call ReconcileSourcedRecordsAsync for
    /// that entity type. Each returns the reader's RowsAffected.
    /// </summary>
    public class BiPortalConnector : Connector, IConnector
    {
        #region Public Properties

        /// <summary>
        /// Parsed once from the source record's JSON configuration and handed to the bridge client;
        /// it is not read again here.
        /// </summary>
        public BiPortalConnectorConfig ConnectorConfig { get; }

        /// <summary>
        /// Built in the constructor and used by every Import method to create a typed reader per
        /// entity set.
        /// </summary>
        private IBiPortalBridgeClient BridgeClient { get; }

        #endregion

        #region   Constructor

        /// <summary>
        /// Source, SourceSystemId and SyncDateTimeOffset are read from the base class, so they must
        /// be set up by the base constructor before these two lines run.
        /// </summary>
        public BiPortalConnector(int sourceSystemId) : base(sourceSystemId, string.Empty)
        {
            // If the configuration JSON is missing fields, the deserialized config has default
            // values rather than failing here.
            ConnectorConfig = JsonConvert.DeserializeObject<BiPortalConnectorConfig>(Source.Configuration);
            BridgeClient = new BiPortalBridgeClient(ConnectorConfig, SourceSystemId, SyncDateTimeOffset);
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Runs the whole import for this source system as one job and records its outcome. Any
        /// exception from any step stops the remaining steps and is passed to SetError. The steps
        /// that finished earlier have already saved their changes.
        /// </summary>
        public async Task Run()
        {
            // When CanRun is false the method returns without touching status, so nothing is
            // logged for that run.
            if (!CanRun)
                return;

            try
            {
                await SetInProgress();

                // Sum of the RowsAffected values returned by the five step groups; passed to
                // SetCompleted as the import count.
                var totalImportCount = 0;

                LogStepStart("DeleteEntityRelsForSourceSystemAsync");
                // Runs before any import step, so it acts on the relationship data left from
                // earlier runs for this source system.
                await Context.DeleteEntityRelsForSourceSystemAsync(SourceSystemId);
                LogStepFinish("DeleteEntityRelsForSourceSystemAsync");

                // Terms come first because assets, tile configs and glossary entities all resolve
                // term ids against already imported Term rows.
                LogStepStart("ImportTermDataAsync");
                totalImportCount += await ImportTermDataAsync();
                LogStepFinish("ImportTermDataAsync");

                // Assets must precede tiles and glossary data. Asset tiles look up asset types and
                // OAuth proxies, and glossary entities look up BIAssetType and BIAsset rows.
                LogStepStart("ImportAssetDataAsync");
                totalImportCount += await ImportAssetDataAsync();
                LogStepFinish("ImportAssetDataAsync");

                LogStepStart("ImportTileDataAsync");
                totalImportCount += await ImportTileDataAsync();
                LogStepFinish("ImportTileDataAsync");

                // File data has no id lookups against the other steps, so its place in the order
                // is not tied to them.
                LogStepStart("ImportFileDataAsync");
                totalImportCount += await ImportFileDataAsync();
                LogStepFinish("ImportFileDataAsync");

                // Glossary runs last because entities link to asset types and assets imported
                // above.
                LogStepStart("ImportGlossaryDataAsync");
                totalImportCount += await ImportGlossaryDataAsync();
                LogStepFinish("ImportGlossaryDataAsync");

                // Reached only when every step finished without throwing.
                await SetCompleted(totalImportCount, false);
            }
            catch (Exception ex)
            {
                await SetError(ex);
            }
        }

        /// <summary>
        /// Term sets are imported before terms because ImportTermsAsync maps each term's TermSetId
        /// through the stored TermSet rows.
        /// </summary>
        public async Task<int> ImportTermDataAsync()
        {
            var result = 0;
            LogMessage("Importing Term data");
            result += await ImportTermSetsAsync();
            result += await ImportTermsAsync();
            return result;
        }

        /// <summary>
        /// Layouts, then tiles, then faces: tiles map their TileLayoutId through stored layouts,
        /// and faces map their TileId through stored tiles.
        /// </summary>
        public async Task<int> ImportTileDataAsync()
        {
            var result = 0;
            LogMessage("Importing Tiles and Tile Layouts");
            result += await ImportTileLayoutsAsync();
            result += await ImportTilesAsync();
            result += await ImportTileFacesAsync();
            return result;
        }

        /// <summary>
        /// OAuth proxies, HTTP calls and tags are imported before asset types and assets, because
        /// those later steps remap proxy ids, HttpCallId and tag ids against the stored rows.
        /// </summary>
        public async Task<int> ImportAssetDataAsync()
        {
            var result = 0;
            LogMessage("Importing Assets and Asset Types");
            result += await ImportOAuthProxyDataAsync();
            result += await ImportHTTPCallsDataAsync();
            result += await ImportBIAssetTypesAsync();
            result += await ImportTagAsync();
            result += await ImportBIAssetsAsync();
            return result;
        }

        /// <summary>
        /// Entities come before custom attribute types and attributes. Attributes map their
        /// EntityId and CustomAttributeTypeId through stored rows of both kinds.
        /// </summary>
        public async Task<int> ImportGlossaryDataAsync()
        {
            var result = 0;
            LogMessage("Importing Data Catalogue entities and custom attributes");
            result += await ImportEntitiesAsync();
            result += await ImportCustomAttributeTypesAsync();
            result += await ImportCustomAttributesAsync();
            return result;
        }

        /// <summary>
        /// Each call adds its reader's RowsAffected to the total.
        /// </summary>
        public async Task<int> ImportFileDataAsync()
        {
            int result = 0;
            LogMessage("Importing Resource files");
            result += await ImportStoredFileDataAsync();
            result += await ImportResourceFileDataAsync();
            return result;
        }
        #endregion

        #region Helpers

        /// <summary>
        /// Collects every asset across all batches before remapping. All lookups are then done with
        /// one query per related type instead of one per batch.
        /// </summary>
        private async Task<int> ImportBIAssetsAsync()
        {
            var bridgeReader = BridgeClient.CreateBridgeReader<BIAsset>();
            var assets = new List<BIAsset>();
            // Requires a draft area named "Default" to exist, since its Id is assigned to every
            // imported asset below.
            var defaultDraftArea = await Context.DraftAreas.FirstOrDefaultAsync(draftArea => draftArea.Name == "Default");

            while (await bridgeReader.ReadAsync())
            {
                foreach (var asset in bridgeReader.Data)
                {
                    // Only the foreign key is kept and the navigation is cleared. The upsert then
                    // links to the existing draft area instead of carrying a draft area object
                    // from the source.
                    asset.DraftAreaId = defaultDraftArea.Id;
                    asset.DraftArea = null;
                }
                assets.AddRange(bridgeReader.Data);
            }

            /* ASSET TYPES START */

            var relatedAssetTypeIds = assets.Select(asset => asset.BIAssetTypeId.ToString()).Distinct().ToArray();
            // Term ids from the source, as strings, so they can be compared with SourceItemId in
            // the query below.
            var relatedTermIds = assets.SelectMany(asset => asset.BIAssetTerms.Select(term => term.Id.ToString())).Distinct().ToArray();

            // One query loads all referenced local terms; the loop below matches against this
            // in-memory list.
            var relatedTerms = await GetSourceSystemRecords<Term>().Where(ent => ent.SourceItemId != null)
                .Where(ent => relatedTermIds.Contains(ent.SourceItemId))
                .ToListAsync();

            var relatedAssetTypes = await GetSourceSystemRecords<BIAssetType>().Where(ent => ent.SourceItemId != null)
                .Where(ent => relatedAssetTypeIds.Contains(ent.SourceItemId))
                .ToListAsync();

            // Rewrites each asset's type and term references from source ids to local ids. First
            // throws when a referenced asset type or term has no local row, which aborts the run.
            foreach (var asset in assets)
            {
                var relatedAssetType = relatedAssetTypes.First(t => t.SourceItemId == asset.BIAssetTypeId.ToString());
                asset.BIAssetTypeId = relatedAssetType.Id;

                var mappedAssetTerms = asset.BIAssetTerms.Select(term => relatedTerms.First(relatedTerm => relatedTerm.SourceItemId == term.Id.ToString()));

                // The asset's term list now holds the tracked local Term entities rather than the
                // stubs that came from the bridge.
                asset.BIAssetTerms = new List<Term>(mappedAssetTerms);
            }

            /* ASSET TYPES END */

            /* OAUTH PROXIES START */
            var oAuthProxiedAssets = assets.Where(asset => asset.OAuthProxyId != 0);
            // An OAuthProxyId of 0 means the asset has no proxy, so those assets are filtered out
            // and keep 0.
            List<string> oAuthProxyIds = oAuthProxiedAssets.Select(asset => asset.OAuthProxyId.ToString()).Distinct().ToList();
            List<OAuthProxy> relatedOAuthProxies = await GetSourceSystemRecords<OAuthProxy>()
                .Where(proxy => oAuthProxyIds.Contains(proxy.SourceItemId)).ToListAsync();

            foreach (var asset in oAuthProxiedAssets)
            {
                var sourceItemId = asset.OAuthProxyId.ToString();
                // For example, an asset with OAuthProxyId 3 gets the local Id of the OAuthProxy
                // whose SourceItemId is "3". First throws if that proxy was not imported.
                asset.OAuthProxyId = relatedOAuthProxies.First(oAuthProxy => oAuthProxy.SourceItemId == sourceItemId).Id;
            }
            /* OAUTH PROXIES END */

            /* Tags START */
            var relatedAssets = assets.Where(asset => asset.BIAssetTags != null && asset.BIAssetTags.Any());
            // Only assets with at least one tag are considered; assets with a null or empty tag
            // list keep it as is.
            var relatedTagIds = relatedAssets.SelectMany(asset => asset.BIAssetTags.Select(tag => tag.Id.ToString())).Distinct().ToArray();

            var relatedTags = await GetSourceSystemRecords<Tag>().Where(tag => tag.SourceItemId != null)
                .Where(tag => relatedTagIds.Contains(tag.SourceItemId))
                .ToListAsync();

            foreach (var asset in relatedAssets)
            {
                // Unlike terms, tags are matched with Where, so a tag with no local row is dropped
                // from the asset instead of throwing.
                var mappedTags = asset.BIAssetTags.SelectMany(tag => relatedTags
                .Where(relatedTag => relatedTag.SourceItemId.Equals(tag.Id.ToString())));

                asset.BIAssetTags = new List<Tag>(mappedTags);
            }
            /* Tags END */

            await AddOrUpdateSourcedRecordsAsync(assets, new[] { "BIAssetTerms", "BIAssetTags" }, (original, newObject) =>
            {
                // The callback copies the remapped term and tag collections onto the stored asset
                // when an existing record is updated.
                original.BIAssetTerms = newObject.BIAssetTerms;
                original.BIAssetTags = newObject.BIAssetTags;
            });
            // Saved before the usage query below, so newly inserted assets are visible to it.
            await Context.SaveChangesAsync();

            /* ASSET USAGE START */
            var assetsToUpdateUsage = GetSourceSystemRecords<BIAsset>()
                .Include(d => d.AssetUsage)
                .Where(asset => !asset.AssetUsage.Any()).ToList();

            // Every asset of this source system with no usage rows gets one zeroed usage row for
            // the current month. Assets that already have usage are left alone.
            foreach (var asset in assetsToUpdateUsage)
            {

                // YearMonthId is the four-digit year followed by the two-digit month. The "d2"
                // format pads month 3 to "03", which gives six digits in all.
                var assetUsage = new AssetUsage
                {
                    AssetId = asset.Id,
                    YearMonthId = Convert.ToInt32(string.Format("{0}{1}", DateTime.Now.Year, DateTime.Now.Month.ToString("d2"))),
                    Interactions = 0,
                    UniqueInteractions = 0,
                    Recency = DateTimeOffset.Now
                };

                Context.AssetUsages.Add(assetUsage);

            }
            /* ASSET USAGE END */

            await Context.SaveChangesAsync();

            // Runs after both saves, so reconciliation sees the final set of stored assets.
            await ReconcileSourcedRecordsAsync<BIAsset>();
            // Reports rows read from the bridge, not the number of usage rows added.
            return bridgeReader.RowsAffected;
        }

        /// <summary>
        /// Replaces every asset library for this source system. Existing ones are detached first,
        /// and the reconciliation override attaches a fresh copy from the import. After the upsert,
        /// the stored OAuthProxyIds and HttpCallId still hold source ids, so two passes rewrite
        /// them to local ids.
        /// </summary>
        private async Task<int> ImportBIAssetTypesAsync()
        {
            // Only asset types of this source system that currently have a library are loaded and
            // have it cleared.
            var biAssetTypes = Context.BIAssetTypes.Include(x => x.AssetLibrary).Where(a => a.AssetLibrary != null && a.SourceSystemId == SourceSystemId);
            foreach (var biAssetType in biAssetTypes)
            {
                biAssetType.AssetLibrary = null;
            }
            // Saving here persists the cleared links before the import, so an imported type
            // without a library ends up with none.
            await Context.SaveChangesAsync();
            var bridgeReader = BridgeClient.CreateBridgeReader<BIAssetType>();
            while (await bridgeReader.ReadAsync())
            {
                // Called for each imported type that matches an existing record. It builds a new
                // AssetLibrary from the imported values instead of reusing the imported object.
                void reconciliationOverride(BIAssetType old, BIAssetType imported)
                {
                    if (imported.AssetLibrary != null)
                    {
                        old.AssetLibrary = new AssetLibrary
                        {
                            ErrorMessage = imported.AssetLibrary.ErrorMessage,
                            Filename = imported.AssetLibrary.Filename,
                            HasEmbedding = imported.AssetLibrary.HasEmbedding,
                            IsValid = imported.AssetLibrary.IsValid,
                            RequiresOAuthProxy = imported.AssetLibrary.RequiresOAuthProxy,
                            RequiresHttpCall = imported.AssetLibrary.RequiresHttpCall,
                            RequiresUpn = imported.AssetLibrary.RequiresUpn,
                            Version = imported.AssetLibrary.Version,
                            MimeType = imported.AssetLibrary.MimeType,
                            Data = imported.AssetLibrary.Data
                        };
                    }
                }

                // Each batch is upserted as it is read, unlike assets, which are gathered first.
                await AddOrUpdateSourcedRecordsAsync(bridgeReader.Data, null, reconciliationOverride);
            }
            await Context.SaveChangesAsync();
            await ReconcileSourcedRecordsAsync<BIAssetType>();

            /* OAUTH PROXIES START */
            List<BIAssetType> proxiedAssetTypes = await GetSourceSystemRecords<BIAssetType>().Include(assetType => assetType.AssetLibrary)
                .Where(assetType => assetType.AssetLibrary != null && assetType.AssetLibrary.RequiresOAuthProxy).ToListAsync();
            // All proxies of this source system are loaded once and filtered in memory for each
            // asset type.
            List<OAuthProxy> oAuthProxies = await GetSourceSystemRecords<OAuthProxy>().ToListAsync();

            foreach (var assetType in proxiedAssetTypes)
            {
                // OAuthProxyIds is stored as a JSON array of source proxy ids. For example,
                // "[3,5]" becomes the strings "3" and "5".
                var originalOAuthProxyids = JsonConvert.DeserializeObject<IEnumerable<int>>(assetType.OAuthProxyIds).Select(val => val.ToString()).ToList();
                // Proxy ids with no local row are dropped rather than throwing.
                var relatedOAuthProxies = oAuthProxies.Where(oAuthProxy => originalOAuthProxyids.Contains(oAuthProxy.SourceItemId)).Select(oAuthProxy => oAuthProxy.Id);

                // If source ids 3 and 5 match local proxies 11 and 14, ConvertOAuthProxies
                // receives 11 and 14 and the result replaces the stored value.
                assetType.OAuthProxyIds = BIAssetType.ConvertOAuthProxies(relatedOAuthProxies);
            }
            /* OAUTH PROXIES END */

            /* AssetTypeHttpCall START */
            List<BIAssetType> httpCallAssetTypes = await GetSourceSystemRecords<BIAssetType>()
                .Where(assetType => assetType.HttpCallId != 0).ToListAsync();
            // An HttpCallId of 0 means no call, so those asset types were excluded above and keep
            // 0.
            List<HttpCall> httpCalls = await GetSourceSystemRecords<HttpCall>().ToListAsync();

            foreach (var assetType in httpCallAssetTypes)
            {
                // First throws if the referenced HTTP call has no local row with a matching
                // SourceItemId.
                assetType.HttpCallId = httpCalls.First(httpCall => httpCall.SourceItemId == assetType.HttpCallId.ToString()).Id;
            }
            /* AssetTypeHttpCall END */

            await Context.SaveChangesAsync();
            // Persists both id rewrites made above.
            return bridgeReader.RowsAffected;
        }

        /// <summary>
        /// Term sets reference nothing else, so they are upserted batch by batch with no remapping.
        /// </summary>
        private async Task<int> ImportTermSetsAsync()
        {
            var bridgeReader = BridgeClient.CreateBridgeReader<TermSet>();
            while (await bridgeReader.ReadAsync())
            {
                await AddOrUpdateSourcedRecordsAsync(bridgeReader.Data, null, null);
            }
            await Context.SaveChangesAsync();
            await ReconcileSourcedRecordsAsync<TermSet>();
            return bridgeReader.RowsAffected;
        }

        /// <summary>
        /// Tags reference nothing else; they only need to exist before ImportBIAssetsAsync maps
        /// asset tags to them.
        /// </summary>
        private async Task<int> ImportTagAsync()
        {
            var bridgeReader = BridgeClient.CreateBridgeReader<Tag>();
            while (await bridgeReader.ReadAsync())
            {
                await AddOrUpdateSourcedRecordsAsync(bridgeReader.Data, null, null);
            }
            await Context.SaveChangesAsync();
            await ReconcileSourcedRecordsAsync<Tag>();
            return bridgeReader.RowsAffected;
        }

        /// <summary>
        /// Parent links are handled in two passes. Terms are first saved with no parent, because a
        /// parent may not have a local row yet. Once all terms are stored, each child's ParentId is
        /// set to its parent's local Id.
        /// </summary>
        private async Task<int> ImportTermsAsync()
        {
            var bridgeReader = BridgeClient.CreateBridgeReader<Term>();
            // Kept aside so their audiences can be written after the old audience rows for this
            // source system are removed.
            var termsWithAudiences = new List <Term>();
            // Holds every term from every batch, so a parent can be found even when it arrived in
            // a different batch.
            var terms = new List <Term>();

            //  Key: SourceItemId, Value: ParentSourceItemId
            IDictionary<string, string> parentMapping = new Dictionary<string, string>();

            while (await bridgeReader.ReadAsync())
            {
                // Requires TermAudiences to be non-null on every imported term.
                termsWithAudiences.AddRange(bridgeReader.Data.Where(a => a.TermAudiences.Count() > 0));

                // The lambda clears Parent as it runs, which happens when AddRange enumerates it
                // on the next line.
                var entities = bridgeReader.Data.Select(term =>
                {
                    term.Parent = null;
                    return term;
                });

                terms.AddRange(entities);
            }

            await Context.SaveChangesAsync();

            /*TermSet START*/
            var availableTermSetIds = terms.Select(t => t.TermSetId.ToString()).ToArray();
            var availableTermSets = await GetSourceSystemRecords<TermSet>().Where(ent => ent.SourceItemId != null)
                .Where(ent => availableTermSetIds.Contains(ent.SourceItemId))
                .ToListAsync();

            // Each term's TermSetId is rewritten from the source id to the local TermSet Id. First
            // throws if the set was not imported.
            foreach (var term in terms)
            {
                var relatedTermSet = availableTermSets.First(termSet => termSet.SourceItemId == term.TermSetId.ToString());
                term.TermSetId = relatedTermSet.Id;

                if (term.ParentId != null)
                {
                    string parentId = term.ParentId.ToString();
                    // The parent must be among the imported terms; First throws otherwise.
                    var parentTerm = terms.First(relatedTerm => relatedTerm.SourceItemId == parentId);
                    // For example, term "12" whose parent is "4" is recorded as "12" maps to "4".
                    parentMapping[term.SourceItemId] = parentTerm.SourceItemId;
                    // Cleared so the upsert does not store a source id as a local foreign key.
                    term.ParentId = null;
                }
            }
            /*TermSet END*/

            await AddOrUpdateSourcedRecordsAsync(terms, null, null);
            // After this save every imported term has a local row, so each parent can be found by
            // SourceItemId.
            await Context.SaveChangesAsync();

            string[] termsWithParentsIds = parentMapping.Keys.ToArray();
            // Parent source ids, used to load the parent rows whose local Ids replace the mapping
            // values.
            string[] termsWithChildrenIds = parentMapping.Values.ToArray();
            var termsWithParents = await GetSourceSystemRecords<Term>().Where(term => termsWithParentsIds.Contains(term.SourceItemId)).ToListAsync();
            var termsWithChildren = await GetSourceSystemRecords<Term>().Where(term => termsWithChildrenIds.Contains(term.SourceItemId)).ToListAsync();

            // All audience rows for this source system are deleted and saved before the imported
            // ones are written again. Audiences removed at the source therefore disappear locally.
            List<TermAudience> termAudiencesToRemove = await Context.TermAudiences.Where(ta => ta.SourceSystemId == SourceSystemId).ToListAsync();
            Context.TermAudiences.RemoveRange(termAudiencesToRemove);
            await Context.SaveChangesAsync();

            foreach (var term in termsWithAudiences)
            {
                foreach (var audience in term.TermAudiences.ToList())
                {
                    var termAudience = new TermAudience() { TermId = term.Id, Audiences = audience.Audiences, SourceSystemId = SourceSystemId };
                    // The identifier expression matches on source system, term and audience value
                    // together.
                    Context.TermAudiences.AddOrUpdate(val => new { SourceSystemId = val.SourceSystemId, TermId = val.TermId, Audiences = val.Audiences }, termAudience);
                }
            }

            // Continuing the example: if term "4" is stored with local Id 30, term "12" gets
            // ParentId 30.
            foreach (var term in termsWithParents)
            {
                var parentSourceItemId = parentMapping[term.SourceItemId];
                term.ParentId = termsWithChildren.First(relatedterm => relatedterm.SourceItemId == parentSourceItemId).Id;
            }

            // Persists the audiences and parent links in one save before reconciling.
            await Context.SaveChangesAsync();
            await ReconcileSourcedRecordsAsync<Term>();

            return bridgeReader.RowsAffected;
        }

        /// <summary>
        /// Layouts of the AssetBoard type carry a JSON config whose query string holds term and
        /// asset-type ids. These are rewritten before upserting, so terms and asset types must
        /// already be imported.
        /// </summary>
        private async Task<int> ImportTileLayoutsAsync()
        {
            var bridgeReader = BridgeClient.CreateBridgeReader<TileLayout>();
            var layouts = new List<TileLayout>();

            while (await bridgeReader.ReadAsync())
            {
                foreach (var boardLayout in bridgeReader.Data.Where(layout => layout.TileLayoutType == TileLayoutTypes.AssetBoard))
                {
                    // Throws if the config has no query string; see
                    // ModifyAssetBoardTileConfigAsync.
                    boardLayout.Data = await ModifyAssetBoardTileConfigAsync(boardLayout.Data);
                }
                layouts.AddRange(bridgeReader.Data);
            }
            await AddOrUpdateSourcedRecordsAsync(layouts, null, null);
            await Context.SaveChangesAsync();
            await ReconcileSourcedRecordsAsync<TileLayout>();

            return bridgeReader.RowsAffected;
        }

        /// <summary>
        /// All tiles are collected first so layout ids can be resolved with one query.
        /// </summary>
        private async Task<int> ImportTilesAsync()
        {
            var bridgeReader = BridgeClient.CreateBridgeReader<Tile>();
            var tiles = new List<Tile>();

            while (await bridgeReader.ReadAsync())
            {
                tiles.AddRange(bridgeReader.Data);
            }

            var availableTileLayoutIds = tiles.Select(t => t.TileLayoutId.ToString()).ToArray();
            // Loads only layouts whose source id is referenced by an imported tile.
            var availableTileLayouts = await GetSourceSystemRecords<TileLayout>().Where(t => t.SourceItemId != null && t.SourceSystemId == SourceSystemId)
                .Where(t => availableTileLayoutIds.Contains(t.SourceItemId))
                .ToListAsync();

            foreach (var tile in tiles)
            {
                // First throws if a tile points to a layout that was not imported.
                var relatedTileLayout = availableTileLayouts.First(t => t.SourceItemId == tile.TileLayoutId.ToString());
                tile.TileLayoutId = relatedTileLayout.Id;
            }

            await AddOrUpdateSourcedRecordsAsync(tiles, null, null);
            await Context.SaveChangesAsync();
            await ReconcileSourcedRecordsAsync<Tile>();

            return bridgeReader.RowsAffected;
        }

        /// <summary>
        /// Each face is linked to its local tile. Asset-board and asset faces also have their JSON
        /// config (held in Html) rewritten to local ids.
        /// </summary>
        private async Task<int> ImportTileFacesAsync()
        {
            var bridgeReader = BridgeClient.CreateBridgeReader<TileFace>();
            var tileFaces = new List<TileFace>();

            while (await bridgeReader.ReadAsync())
            {
                tileFaces.AddRange(bridgeReader.Data);
            }

            var availableTileIds = tileFaces.Select(t => t.TileId.ToString()).ToArray();
            var availableTiles = await GetSourceSystemRecords<Tile>().Where(t => t.SourceItemId != null)
                .Where(t => availableTileIds.Contains(t.SourceItemId))
                .ToListAsync();

            foreach (var tileFace in tileFaces)
            {
                // First throws if the face's tile has no local row.
                var relatedTile = availableTiles.First(t => t.SourceItemId == tileFace.TileId.ToString());
                tileFace.TileId = relatedTile.Id;

                // The tile's stored type decides which rewrite applies. Empty Html is left
                // untouched, and non-empty Html must be valid JSON.
                if (relatedTile.TileType == TileTypes.AssetBoard && !string.IsNullOrEmpty(tileFace.Html))
                {
                    tileFace.Html = await ModifyAssetBoardTileConfigAsync(tileFace.Html);
                }

                if(relatedTile.TileType == TileTypes.Asset && !string.IsNullOrEmpty(tileFace.Html))
                {
                    tileFace.Html = await ModifyAssetTileConfigAsync(tileFace.Html);
                }
            }

            await AddOrUpdateSourcedRecordsAsync(tileFaces, null, null);
            await Context.SaveChangesAsync();
            await ReconcileSourcedRecordsAsync<TileFace>();

            return bridgeReader.RowsAffected;
        }

        /// <summary>
        /// Entity relationships are flattened into (source, target) pairs of source ids and cleared
        /// before upserting. Once every entity is stored they are rebuilt as Targets between local
        /// rows. Entity type ids are resolved against BIAssetType rows.
        /// </summary>
        private async Task<int> ImportEntitiesAsync()
        {
            var bridgeReader = BridgeClient.CreateBridgeReader<BiPortal.Models.Entities.Entity>();
            // Shared across batches, so a relationship can point to an entity that arrives in a
            // later batch.
            var sourceTargetMappings = new List<KeyValuePair<string, string>>();
            while (await bridgeReader.ReadAsync())
            {
                var entityTypeIds = bridgeReader.Data.Select(entity => entity.EntityTypeId.ToString()).Distinct().ToList();
                // Only associations of the Asset type are resolved against BIAsset rows.
                var assetIds = bridgeReader.Data
                    .Where(entity => entity.AssociatedObjectId != null && entity.AssociationType == EntityAssociationType.Asset)
                    .Select(entity => entity.AssociatedObjectId)
                    .Distinct().ToList();

                var relatedBiAssetTypes = await GetSourceSystemRecords<BIAssetType>().Where(entityType => entityTypeIds.Contains(entityType.SourceItemId))
                    .ToListAsync();
                var relatedBiAssets = await GetSourceSystemRecords<BIAsset>().Where(asset => assetIds.Contains(asset.SourceItemId))
                    .ToListAsync();

                foreach (var entity in bridgeReader.Data)
                {
                    // foreach high level object, loop into Targets and build up the list of object pairs
                    if (entity.Targets != null)
                    {
                        foreach (var target in entity.Targets)
                        {
                            // A target on entity A gives the pair (A, target).
                            var newMapping = new KeyValuePair<string, string>(entity.SourceItemId, target.Id.ToString());
                            // The Contains check keeps each pair once. An entity A with target B
                            // and an entity B with source A both give (A, B), but it is stored
                            // only once.
                            if (!sourceTargetMappings.Contains(newMapping))
                            {
                                sourceTargetMappings.Add(newMapping);
                            }
                        }
                        // Cleared so the upsert does not store links to entities that carry source
                        // ids.
                        entity.Targets = null;
                    }
                    if (entity.Sources != null)
                    {
                        foreach (var source in entity.Sources)
                        {
                            // A source on entity B gives the pair (source, B), in the same
                            // direction as targets.
                            var newMapping = new KeyValuePair<string, string>(source.Id.ToString(), entity.SourceItemId);
                            if (!sourceTargetMappings.Contains(newMapping))
                            {
                                sourceTargetMappings.Add(newMapping);
                            }
                        }
                        entity.Sources = null;
                    }

                    // FirstOrDefault leaves EntityTypeId unchanged when no asset type matches,
                    // instead of throwing.
                    var relatedEntityType = relatedBiAssetTypes.FirstOrDefault(entityType => entity.EntityTypeId.ToString() == entityType.SourceItemId);
                    if (relatedEntityType != null)
                        entity.EntityTypeId = relatedEntityType.Id;

                    if (entity.AssociatedObjectId != null)
                    {
                        // Unmatched associations keep their source id string; matched ones get the
                        // local asset Id as a string.
                        var relatedBiAsset = relatedBiAssets.FirstOrDefault(asset => asset.SourceItemId == entity.AssociatedObjectId && entity.AssociationType == EntityAssociationType.Asset);
                        if (relatedBiAsset != null)
                            entity.AssociatedObjectId = relatedBiAsset.Id.ToString();
                    }
                }

                await AddOrUpdateSourcedRecordsAsync(bridgeReader.Data, null, null);
            }

            await Context.SaveChangesAsync();
            // Reconciliation runs before relationships are rebuilt, so only entities still stored
            // after it receive Targets.
            await ReconcileSourcedRecordsAsync<BiPortal.Models.Entities.Entity>();

            // ultimately associate all of those pairs
            var mappedIds = sourceTargetMappings.Select(val => val.Key).Concat(sourceTargetMappings.Select(val => val.Value)).Distinct();
            // Loads every local entity named on either side of a pair.
            var entitiesWithRelationships = await GetSourceSystemRecords<BiPortal.Models.Entities.Entity>().Where(entity => mappedIds.Contains(entity.SourceItemId)).ToListAsync();

            foreach (var entity in entitiesWithRelationships)
            {
                var targetIds = sourceTargetMappings.Where(rel => rel.Key == entity.SourceItemId).Select(rel => rel.Value);
                // Targets come only from the loaded entities, so a pair whose other end has no
                // local row is skipped. An entity is never made its own target.
                entity.Targets = entitiesWithRelationships.Where(relatedEntity => relatedEntity.SourceItemId != entity.SourceItemId && targetIds.Contains(relatedEntity.SourceItemId)).ToList();
            }

            await Context.SaveChangesAsync();

            return bridgeReader.RowsAffected;
        }

        /// <summary>
        /// Imported types have their EntityTypes remapped to local BIAssetType rows. On update, the
        /// override reconciles the stored collection against the imported one by SourceItemId
        /// instead of replacing it.
        /// </summary>
        private async Task<int> ImportCustomAttributeTypesAsync()
        {
            var bridgeReader = BridgeClient.CreateBridgeReader<CustomAttributeType>();
            while (await bridgeReader.ReadAsync())
            {
                void reconciliationOverride(CustomAttributeType old, CustomAttributeType imported)
                {
                    if (old.EntityTypes != null)//It is a concurrent issue, cannot track the changes here but anyway it will reconcile on the next master import run
                    {
                        // Copies the stored key onto the imported record before the collections
                        // are compared.
                        imported.Id = old.Id;
                        var importedSourceItemIds = imported.EntityTypes.Select(val => val.SourceItemId).ToList();
                        var oldSourceItemIds = old.EntityTypes.Select(val => val.SourceItemId).ToList();

                        // For example, stored types "1","2" and imported "2","3" give "1" to
                        // remove and "3" to add.
                        var toRemove = old.EntityTypes.Where(val => !importedSourceItemIds.Contains(val.SourceItemId)).ToList();
                        var toAdd = imported.EntityTypes.Where(val => !oldSourceItemIds.Contains(val.SourceItemId)).ToList();

                        foreach (var entType in toRemove)
                        {
                            old.EntityTypes.Remove(entType);
                        }

                        foreach (var entType in toAdd)
                        {
                            old.EntityTypes.Add(entType);
                        }
                    }
                }

                // Requires EntityTypes to be non-null on every imported type.
                var relatedEntityTypeIds = bridgeReader.Data.SelectMany(ent => ent.EntityTypes.Select(entType => entType.Id.ToString())).Distinct();
                var relatedEntityTypes = await GetSourceSystemRecords<BIAssetType>().Where(entity => relatedEntityTypeIds.Contains(entity.SourceItemId))
                    .ToListAsync();

                foreach (var attributeType in bridgeReader.Data)
                {
                    var entityTypeIds = attributeType.EntityTypes.Select(x => x.Id.ToString()).ToList();
                    // Types with no local match are dropped from the list.
                    attributeType.EntityTypes = relatedEntityTypes.Where(entType => entityTypeIds.Contains(entType.SourceItemId)).ToList();
                }

                // The "EntityTypes" name is passed together with the override that edits that
                // collection.
                await AddOrUpdateSourcedRecordsAsync(bridgeReader.Data, new[] { "EntityTypes" }, reconciliationOverride);
            }
            await Context.SaveChangesAsync();
            await ReconcileSourcedRecordsAsync<CustomAttributeType>();

            return bridgeReader.RowsAffected;
        }

        /// <summary>
        /// Each attribute's type and entity ids are rewritten to local ids. Attribute types and
        /// entities are imported earlier in ImportGlossaryDataAsync.
        /// </summary>
        private async Task<int> ImportCustomAttributesAsync()
        {
            var bridgeReader = BridgeClient.CreateBridgeReader<CustomAttribute>();
            while (await bridgeReader.ReadAsync())
            {
                var relatedEntityIds = bridgeReader.Data.Select(ent => ent.EntityId.ToString()).Distinct();
                var relatedCustomAttributeTypeIds = bridgeReader.Data.Select(ent => ent.CustomAttributeTypeId.ToString()).Distinct();

                var relatedEntities = await GetSourceSystemRecords<BiPortal.Models.Entities.Entity>().Where(entity => relatedEntityIds.Contains(entity.SourceItemId))
                    .ToListAsync();

                var relatedCustomAttributeTypes = await GetSourceSystemRecords<CustomAttributeType>().Where(entity => relatedCustomAttributeTypeIds.Contains(entity.SourceItemId))
                    .ToListAsync();

                foreach (var attribute in bridgeReader.Data)
                {
                    // Both lookups use First, so an attribute whose type or entity has no local
                    // row throws and aborts the run.
                    attribute.CustomAttributeTypeId = relatedCustomAttributeTypes.First(val => val.SourceItemId == attribute.CustomAttributeTypeId.ToString()).Id;
                    attribute.EntityId = relatedEntities.First(val => val.SourceItemId == attribute.EntityId.ToString()).Id;
                }

                await AddOrUpdateSourcedRecordsAsync(bridgeReader.Data, null, null);
            }
            await Context.SaveChangesAsync();
            await ReconcileSourcedRecordsAsync<CustomAttribute>();

            return bridgeReader.RowsAffected;
        }

        /// <summary>
        /// Stored files reference nothing else, so they are upserted with no remapping.
        /// </summary>
        private async Task<int> ImportStoredFileDataAsync()
        {
            var bridgeReader = BridgeClient.CreateBridgeReader<StoredFile>();
            while (await bridgeReader.ReadAsync())
            {
                await AddOrUpdateSourcedRecordsAsync(bridgeReader.Data, null, null);
            }
            await Context.SaveChangesAsync();
            await ReconcileSourcedRecordsAsync<StoredFile>();

            return bridgeReader.RowsAffected;
        }

        /// <summary>
        /// Resource files follow the same plain pattern.
        /// </summary>
        private async Task<int> ImportResourceFileDataAsync()
        {
            var bridgeReader = BridgeClient.CreateBridgeReader<ResourceFile>();

            while (await bridgeReader.ReadAsync())
            {
                await AddOrUpdateSourcedRecordsAsync(bridgeReader.Data, null, null);
            }
            await Context.SaveChangesAsync();
            await ReconcileSourcedRecordsAsync<ResourceFile>();

            return bridgeReader.RowsAffected;
        }

        /// <summary>
        /// Proxies must be stored before asset types and assets remap their proxy ids.
        /// </summary>
        private async Task<int> ImportOAuthProxyDataAsync()
        {
            var bridgeReader = BridgeClient.CreateBridgeReader<OAuthProxy>();
            while (await bridgeReader.ReadAsync())
            {
                await AddOrUpdateSourcedRecordsAsync(bridgeReader.Data, null, null);
            }
            await Context.SaveChangesAsync();
            await ReconcileSourcedRecordsAsync<OAuthProxy>();
            return bridgeReader.RowsAffected;
        }

        /// <summary>
        /// HTTP calls must be stored before ImportBIAssetTypesAsync resolves HttpCallId.
        /// </summary>
        private async Task<int> ImportHTTPCallsDataAsync()
        {
            var bridgeReader = BridgeClient.CreateBridgeReader<HttpCall>();
            while (await bridgeReader.ReadAsync())
            {
                await AddOrUpdateSourcedRecordsAsync(bridgeReader.Data, null, null);
            }
            await Context.SaveChangesAsync();
            await ReconcileSourcedRecordsAsync<HttpCall>();
            return bridgeReader.RowsAffected;
        }

        /// <summary>
        /// Takes a JSON config with a "url" property. It rewrites the navterm, terms and type query
        /// values from source ids to local ids and returns the config as JSON. For example,
        /// "page?navterm=12&amp;terms=[\"3\"]" with term "12" stored as 30 and "3" as 31 becomes
        /// "page?navterm=30&amp;terms=[31]".
        /// </summary>
        private async Task<string> ModifyAssetBoardTileConfigAsync(string tileConfig)
        {
            var boardLayoutData = JObject.Parse(tileConfig);
            var boardQueryLayout = (string)boardLayoutData["url"];
            // Only the part before the first '?' and the part after it are used.
            var boardQueryParts = boardQueryLayout.Split('?');
            // A url without '?' throws; the exception ends the whole run through Run's catch.
            if (boardQueryParts.Length == 1)
                throw new ArgumentException("Invalid board query provided");
            var boardQuery = HttpUtility.ParseQueryString(boardQueryParts[1]);
            var resultingQueryValues = new List<string>();

            // section => navterm
            if (boardQuery.AllKeys.Contains("navterm", StringComparer.InvariantCultureIgnoreCase) && !string.IsNullOrEmpty(boardQuery["navterm"]))
            {
                var navTermValue = boardQuery["navterm"];
                var navTermId = navTermValue;
                // A navterm of "-1" is kept as is. Any other value is replaced only when a
                // matching term exists, and is otherwise left unchanged.
                if (navTermId != "-1")
                {
                    var relatedNavTerm = await GetSourceSystemRecords<Term>().FirstOrDefaultAsync(val => val.SourceItemId == navTermValue);
                    if (relatedNavTerm != null)
                        navTermId = relatedNavTerm.Id.ToString();
                }

                boardQuery["navterm"] = navTermId;
            }

            if (boardQuery.AllKeys.Contains("terms", StringComparer.InvariantCultureIgnoreCase) && !string.IsNullOrEmpty(boardQuery["terms"]))
            {
                // terms holds a JSON array of source term id strings. It is replaced by a JSON
                // array of the local integer ids found, and unmatched ids are dropped.
                var navTermValue = JsonConvert.DeserializeObject<string[]>(boardQuery["terms"]);
                var relatedTermValues = await GetSourceSystemRecords<Term>().Where(val => navTermValue.Contains(val.SourceItemId)).Select(val => val.Id).ToListAsync();
                boardQuery["terms"] = JsonConvert.SerializeObject(relatedTermValues);
            }

            if (boardQuery.AllKeys.Contains("type", StringComparer.InvariantCultureIgnoreCase) && !string.IsNullOrEmpty(boardQuery["type"]))
            {
                // type is handled like terms, but is matched against asset types.
                var typeValue = JsonConvert.DeserializeObject<string[]>(boardQuery["type"]);
                var relatedTypeValues = await GetSourceSystemRecords<BIAssetType>().Where(val => typeValue.Contains(val.SourceItemId)).Select(val => val.Id).ToListAsync();
                boardQuery["type"] = JsonConvert.SerializeObject(relatedTypeValues);
            }

            // Every key, changed or not, is written back in the order ParseQueryString returned
            // them.
            foreach (var key in boardQuery.AllKeys)
            {
                resultingQueryValues.Add(key + "=" + boardQuery[key]);
            }
            boardLayoutData["url"] = boardQueryParts[0] + "?" + string.Join("&", resultingQueryValues);

            return boardLayoutData.ToString();
        }

        /// <summary>
        /// Rewrites the assetTypeId and oAuthProxyId fields of an asset tile's JSON config to local
        /// ids. Each value is looked up only when it parses as an integer, and is left as is when
        /// parsing or the lookup fails.
        /// </summary>
        private async Task<string> ModifyAssetTileConfigAsync(string tileConfig)
        {
            var boardLayoutData = JObject.Parse(tileConfig);

            var assetTypeId = (string)boardLayoutData["assetTypeId"];
            var oauthProxyId = (string)boardLayoutData["oAuthProxyId"];

            if (int.TryParse(assetTypeId, out int n))
            {
                // The match is on the original string, so the source id "7" finds the asset type
                // whose SourceItemId is "7".
                var relatedAssetType = await GetSourceSystemRecords<BIAssetType>().FirstOrDefaultAsync(assetType => assetType.SourceItemId == assetTypeId);
                if (relatedAssetType != null)
                    boardLayoutData["assetTypeId"] = relatedAssetType.Id;
            }

            // The parsed number itself is not used; the check only decides whether to look the
            // value up.
            if (int.TryParse(oauthProxyId, out n))
            {
                var relatedOAuthProxy = await GetSourceSystemRecords<OAuthProxy>().FirstOrDefaultAsync(oAuthProxy => oAuthProxy.SourceItemId == oauthProxyId);
                if (relatedOAuthProxy != null)
                    boardLayoutData["oAuthProxyId"] = relatedOAuthProxy.Id;
            }

            // Replaced ids are written as JSON numbers, whereas untouched values keep their
            // original form.
            return boardLayoutData.ToString();
        }
        #endregion
    }
}
