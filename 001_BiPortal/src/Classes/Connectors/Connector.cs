/*
 * Base class for connectors that sync one source system's records into the portal database. The
 * constructor loads the source row and default draft area through a single context and fixes one
 * UTC timestamp for the whole run. A run is expected to call SetInProgress first, because that
 * creates the history row. Work then goes through the add, update and reconcile helpers, which
 * stamp LastSynced with that timestamp. The run ends with SetCompleted or SetError, which close
 * the history row, refresh search data, save, and broadcast the status over SignalR. Cleanup
 * either deletes every record tagged with the source or hands it to source id 1.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using BiPortal.Classes.DataGlossary;
using BiPortal.Classes.Notifications.Types;
using BiPortal.Classes.Search;
using BiPortal.Classes.SeedData;
using BiPortal.Classes.Utils;
using BiPortal.Models;
using BiPortal.Models.Entities;
using BiPortal.Models.Enums;
using BiPortal.Models.Extensions;
using BiPortal.Models.Interfaces;
using Microsoft.AspNet.SignalR;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Serilog;

namespace BiPortal.Classes.Connectors
{
    public abstract class Connector : IDisposable
    {
        /// <summary>
        /// Upper bound on rows loaded and deleted per SaveChanges pass in
        /// RemoveSourcedRecordsAsync.
        /// </summary>
        private const int REMOVE_BATCH_SIZE = 1000;
        
        /// <summary>
        /// Set by Dispose(bool) so a second Dispose call, or the finalizer after Dispose, does
        /// nothing.
        /// </summary>
        private bool _disposed;
        
        /// <summary>
        /// One context per connector instance; every helper tracks changes in it, so any
        /// SaveChangesAsync in this class also writes changes left pending by other helpers.
        /// </summary>
        protected BiPortalDbContext Context { get; set; }
        
        /// <summary>
        /// The constructor argument; record filters use this value, while stamping uses Source.Id,
        /// and the two are equal whenever Source was found.
        /// </summary>
        protected int SourceSystemId { get; set; }

        /// <summary>
        /// Example: a source row that is enabled but has SyncStatusType None gives false, as does a
        /// missing row.
        /// </summary>
        protected bool CanRun { get; set; }
        
        /// <summary>
        /// Proxy for every connected client of ConnectorStatusHub, so status and progress messages
        /// are broadcast rather than sent to one caller.
        /// </summary>
        protected IConnectorStatusHubClient HubClients { get; }

        /// <summary>
        /// Taken once per instance; records stamped during this run carry exactly this value, and
        /// stale checks treat older or different values as not seen in this run.
        /// </summary>
        public DateTimeOffset SyncDateTimeOffset { get; }

        /// <summary>
        /// Null when no row matches the id; most methods below dereference it directly.
        /// </summary>
        protected SourceSystem Source { get; set; }
        
        /// <summary>
        /// Only assets created through AddBiAssetAsync during this run; SetCompleted uses it for
        /// glossary sync and the new-asset notification.
        /// </summary>
        private List<BIAsset> NewAssets { get; set; }
        
        /// <summary>
        /// Used as the draft area for assets whose source has no DraftAreaId of its own.
        /// </summary>
        protected DraftArea DefaultDraftArea { get; }

        protected JsonSerializerSettings CamelCaseSettings { get; }
        
        /// <summary>
        /// Asset type name used by LoadAssetType to pick default types and existing BIAssetType
        /// rows.
        /// </summary>
        protected string Type { get; set; }

        /// <summary>
        /// Created by AddHistoryRecord; SetCompleted and SetError update this same tracked row.
        /// </summary>
        private SyncHistory HistoryRecord { get; set; }
        
        /// <summary>
        /// Runs two synchronous queries on a fresh context and resolves the hub through the
        /// process-wide GlobalHost connection manager.
        /// </summary>
        public Connector(int sourceSystemId, string type)
        {
            Type = type;
            CamelCaseSettings = new JsonSerializerSettings
            {
                ContractResolver = new DefaultContractResolver
                {
                    NamingStrategy = new CamelCaseNamingStrategy()
                },
                Formatting = Formatting.Indented
            };
            SourceSystemId = sourceSystemId;
            Context = new BiPortalDbContext();
            
            NewAssets = new List<BIAsset>();
            
            Source = Context.SourceSystems.FirstOrDefault(ss => ss.Id == SourceSystemId);
            DefaultDraftArea = Context.DraftAreas.FirstOrDefault(assetArea => assetArea.IsDefault == true);
            CanRun = Source != null && Source.Enabled && Source.SyncStatusType != SyncStatus.None;
            // Clients.All targets all connections, so every open status page receives each
            // connector's messages tagged with the source id.
            HubClients = GlobalHost.ConnectionManager.GetHubContext<ConnectorStatusHub, IConnectorStatusHubClient>().Clients.All;
            
            // UTC value; asset and history dates elsewhere use local DateTime.Now, so only
            // LastSynced comparisons rely on this offset.
            SyncDateTimeOffset = DateTimeOffset.UtcNow;
        }

        /// <summary>
        /// With removeRecords true, EntityRel rows are deleted, tickets are reassigned, and every
        /// sourced table is removed. With false, every sourced table is reassigned to source id 1
        /// with SourceItemId cleared instead. Except for the EntityRel call, nothing reaches the
        /// database until the final save.
        /// </summary>
        public async Task Cleanup(bool removeRecords)
        {
            if (removeRecords)
            {
                // First delete any EntityRel records that are associated with the source system.
                // This can be done by simply deleting any EntityRel records that have an SourceId value
                // that matches the SourceSystemId. All associated tables are cleared elsewhere.
                await Context.DeleteEntityRelsForSourceSystemAsync(SourceSystemId);

                // If we are removing the source system records, we need to update any Ticket records
                // that are associated with the source system by setting the SourceSystemId to 1
                // so that they are not removed, but no longer linked to the source system.
                CleanupNonSourceSystemRecords<Ticket>(
                    false,
                    log => log.SourceSystemId == SourceSystemId, // Logs filter - only ones associated with this source system
                    log =>
                    {
                        // Tickets are reassigned even though the surrounding cleanup deletes
                        // records, so they survive the source's removal.
                        log.SourceSystemId = 1;
                        // The callback edits the tracked Ticket in place; the change is written by
                        // the SaveChangesAsync at the end of Cleanup.
                        return log;
                    }
                );
            }
            
            // These are records that can have SourceIds, and need to be removed when the source system is removed
            // Order of removals needs to account for FK constraints
            CleanupSourceSystemRecords<Tag>(removeRecords);
            // Each call only marks rows as deleted or modified in the context; the listed order is
            // the order in which they are queued.
            CleanupSourceSystemRecords<HttpCall>(removeRecords);
            CleanupSourceSystemRecords<OAuthProxy>(removeRecords);
            CleanupSourceSystemRecords<BIAsset>(removeRecords);
            CleanupSourceSystemRecords<Entity>(removeRecords);
            // AssetLibrary is passed as an include path so that navigation is loaded with each
            // BIAssetType before it is removed or reassigned.
            CleanupSourceSystemRecords<BIAssetType>(removeRecords, nameof(BIAssetType.AssetLibrary));
            CleanupSourceSystemRecords<CustomAttribute>(removeRecords);
            CleanupSourceSystemRecords<CustomAttributeType>(removeRecords);
            CleanupSourceSystemRecords<ResourceFile>(removeRecords);
            CleanupSourceSystemRecords<StoredFile>(removeRecords);
            CleanupSourceSystemRecords<Term>(removeRecords);
            CleanupSourceSystemRecords<TermSet>(removeRecords);
            CleanupSourceSystemRecords<Tile>(removeRecords);
            CleanupSourceSystemRecords<TileFace>(removeRecords);
            CleanupSourceSystemRecords<TileLayout>(removeRecords);

            // Writes every queued removal or reassignment from the calls above in one SaveChanges.
            await Context.SaveChangesAsync();
        }
        
        /// <summary>
        /// Needs Source to be non-null; saving immediately gives the row an id and also writes any
        /// pending Source changes made by the caller.
        /// </summary>
        private async Task AddHistoryRecord(SyncStatus status, string message)
        {
            HistoryRecord = new SyncHistory
            {
                StartDate = DateTime.Now,
                AssetCount = 0,
                Status = status.ToString(),
                Message = message,
                SourceSystemId = Source.Id
            };
            
            Context.SyncHistories.Add(HistoryRecord);
            await Context.SaveChangesAsync();
        }

        protected async Task SetInProgress()
        {
            // These Source changes are not saved here directly; the save inside AddHistoryRecord
            // persists them because Source is tracked by the same context.
            Source.SyncStatusType = SyncStatus.InProgress;
            Source.Message = "Sync in progress";
            
            // Set status and add history record
            await AddHistoryRecord(SyncStatus.InProgress, "Sync in progress");
            
            HubClients.SyncStatusChanged(Source.Id, Source.SyncStatus);
        }
        
        protected async Task SetCompleted(int syncCount, bool runGlossarySync)
        {
            // Perform source system-specific clean-up tasks
            if (SupportsStaleAssetHandling())
            {
                // Runs only when the previous run's LastRunVersion meets the feature version;
                // LastRunVersion is overwritten further down, after this check.
                await HandleStaleAssetsAsync();
            }

            LogMessage("Configuring search for Assets and Entities (this can take a while)");
            
            if (runGlossarySync)
            {
                LogStepStart(nameof(GlossarySync.SyncAssetsAsync));
                // Only ids of assets created in this run are passed; assets updated through
                // UpdateBiAssetAsync are not.
                await GlossarySync.SyncAssetsAsync(Context, NewAssets.Select(x => x.Id));
                LogStepFinish(nameof(GlossarySync.SyncAssetsAsync));
            }
            
            LogStepStart(nameof(AssetSearchResult.BackgroundBulkUpdateResults));
            // Called without arguments, so this refresh is not limited to this source's assets.
            await AssetSearchResult.BackgroundBulkUpdateResults();
            LogStepFinish(nameof(AssetSearchResult.BackgroundBulkUpdateResults));
            
            LogStepStart(nameof(EntitySearchResultBuilder));
            // Entity search results are built from this source's Entity query, filtered by
            // SourceSystemId.
            await new EntitySearchResultBuilder()
                .WithEntityQuery(GetSourceSystemRecords<Entity>())
                .AddOrUpdateAsync();
            LogStepFinish(nameof(EntitySearchResultBuilder));
            
            // The notification runs on a thread-pool task that is not awaited, so the status
            // update below proceeds while notifications are still being sent.
            if (NewAssets.Count > 0)
            {
                // Send a notification that assets were added 
                Task.Run(async () =>
                {
                    using (var notification = new SourceSystemNotification(Source, "", NewAssets))
                    {
                        await notification.SendNotificationsAsync();
                    }
                });
            }
            
            Source.SyncStatusType = SyncStatus.Idle;
            Source.LastSync = DateTime.Now;
            Source.Message = $"{syncCount} items synced.";
            // Recorded so the next run's SupportsStaleAssetHandling compares against the version
            // that ran now.
            Source.LastRunVersion = VersionDetails.Version;
            
            // Update history record
            HistoryRecord.Status = SyncStatus.Success.ToString();
            // Requires HistoryRecord from SetInProgress; without it this line throws a
            // NullReferenceException.
            HistoryRecord.EndDate = DateTime.Now;
            HistoryRecord.AssetCount = syncCount;
            // Example: syncCount 42 gives "42 items synced." in both the history row and
            // Source.Message.
            HistoryRecord.Message = $"{syncCount} items synced.";
            
            // Persist the history change
            await Context.SaveChangesAsync();
            
            // Example output to clients: "Import complete, 42 items synced."
            LogMessage($"Import complete, {Source.Message}");
            
            // Broadcast after the save, so a client reacting to the event reads the stored status.
            HubClients.SyncStatusChanged(Source.Id, Source.SyncStatus);
        }
        
        /// <summary>
        /// Sends a progress line only to hub clients, tagged with the source id; it is not written
        /// to Serilog.
        /// </summary>
        protected Task LogMessage(string message)
        {
            return HubClients.SyncMessage(Source.Id, message);
        }
        
        protected void LogDebugData<T>(string actionName, T data)
        {
            // The @ operator makes Serilog destructure the values, so data is logged as structured
            // properties rather than via ToString.
            Log.Logger.Debug("{@name} log from method {@actionName}", Source.Name, actionName);
            Log.Logger.Debug("{@data}", data);
        }
        
        protected void LogStepStart(string stepName)
        {
            // Information level, paired with LogStepFinish to bracket long steps such as glossary
            // and search refreshes.
            Log.Logger.Information("{@name} step start {@stepName}", Source.Name, stepName);
        }
        
        protected void LogStepFinish(string stepName)
        {
            Log.Logger.Information("{@name} step finish {@stepName}", Source.Name, stepName);
        }

        /// <summary>
        /// Works whether or not SetInProgress ran. Without a history row, it creates one with Error
        /// status and saves it immediately, leaving EndDate unset. Otherwise it updates the
        /// existing row.
        /// </summary>
        protected async Task SetError(Exception ex)
        {
            Source.SyncStatusType = SyncStatus.Error;
            Source.LastSync = DateTime.Now;
            Source.Message = ex.Message;

            if (HistoryRecord == null)
            {
                // AddHistoryRecord saves, which also writes the Source changes above before the
                // final save.
                await AddHistoryRecord(SyncStatus.Error, ex.Message);
            }
            else
            {
                HistoryRecord.Status = SyncStatus.Error.ToString();
                HistoryRecord.EndDate = DateTime.Now;
                HistoryRecord.Message = ex.Message;
            }

            // The notification carries the exception message and no asset list, and runs on an
            // unawaited thread-pool task.
            Task.Run(async () =>
            {
                using (var notification = new SourceSystemNotification(Source, ex.Message, null))
                {
                    await notification.SendNotificationsAsync();
                }
            });

            // Saves the history and Source changes before broadcasting, so clients see the stored
            // error state.
            await Context.SaveChangesAsync();
            HubClients.SyncStatusChanged(Source.Id, Source.SyncStatus);
            // Only the exception message is logged, not the stack trace.
            Log.Logger.Error("Sync failed for connector {@name} with error {@message}", Source.Name, ex.Message);
        }
        
        /// <summary>
        /// Meant for an asset already tracked by Context; SourceSystemId is left unchanged and the
        /// asset is saved right away, one round trip per call.
        /// </summary>
        protected async Task UpdateBiAssetAsync(BIAsset asset)
        {
            asset.LastSynced = SyncDateTimeOffset;
            // Example: Source.DraftAreaId 7 keeps draft area 7; if it is null, the IsDefault
            // area's id is used, which requires that row to exist.
            asset.DraftAreaId = Source.DraftAreaId ?? DefaultDraftArea.Id;

            await Context.SaveChangesAsync();
        }

        /// <summary>
        /// Saves before writing the usage log, because asset.Id is generated by the database and
        /// the log entry refers to it.
        /// </summary>
        protected async Task AddBiAssetAsync(BIAsset asset)
        {
            asset.LastSynced = SyncDateTimeOffset;
            asset.SourceSystemId = Source.Id;
            asset.DraftAreaId = Source.DraftAreaId ?? DefaultDraftArea.Id;
            
            // Recorded in NewAssets so SetCompleted can pass these ids to glossary sync and list
            // them in the notification.
            NewAssets.Add(asset);
            Context.BIAssets.Add(asset);
            await Context.SaveChangesAsync();

            var log = new UsageLogDetails();
            // The usage entry is attributed to the asset's RegisteredBy value.
            await log.LogUsageAsync(asset.Id, LogType.AssetCreate, asset.RegisteredBy);
        }
        
        protected async Task HandleStaleAssetsAsync()
        {
            // Any other StaleRecordHandling value that is neither disassociate nor delete also
            // falls through both branches and does nothing.
            if (Source.StaleRecordHandling == StaleRecordHandling.None)
            {
                LogMessage("Skipping stale assets");
                return;
            }

            // Get BIAssets that are to be removed/internalized

            var staleAssets = Context.BIAssets
                .Where(x => x.SourceSystemId == Source.Id)
                .Where(x => x.LastSynced < SyncDateTimeOffset || x.LastSynced == null);

            // The stale query is deferred until the chosen method enumerates it. Example: with a
            // run timestamp of 10:00, an asset last stamped at 09:00 by an earlier run, or never
            // stamped (null), is stale. One stamped at 10:00 in this run is not.
            if (Source.StaleRecordHandling == StaleRecordHandling.DisassociateMissingRecords)
            {
                LogMessage("Disassociating stale assets");
                LogStepStart(nameof(InternaliseAssetsAsync));
                await InternaliseAssetsAsync(staleAssets);
                LogStepFinish(nameof(InternaliseAssetsAsync));
            }
            else if (Source.StaleRecordHandling == StaleRecordHandling.DeleteMissingRecords)
            {
                LogMessage("Removing stale assets");
                LogStepStart(nameof(RemoveAssetsAsync));
                await RemoveAssetsAsync(staleAssets);
                LogStepFinish(nameof(RemoveAssetsAsync));
            }
        }

        /// <summary>
        /// Enumerates the query and edits each tracked asset, then saves once. Unlike
        /// InternalizeSourceSystemRecords, this also clears LastSynced.
        /// </summary>
        protected async Task InternaliseAssetsAsync(IQueryable<BIAsset> assets)
        {
            foreach (var asset in assets)
            {
                // Move ownership to Local System (internalize)
                asset.SourceSystemId = 1;
                asset.SourceItemId = null;
                asset.LastSynced = null;
            }

            await Context.SaveChangesAsync();
        }

        /// <summary>
        /// Deletes in dependency order with a save after each stage. Search results for the assets
        /// and their entities go first, then the entities, then the assets. Ids are turned into
        /// strings because SourceId and AssociatedObjectId are compared as strings.
        /// </summary>
        protected async Task RemoveAssetsAsync(IQueryable<BIAsset> assets)
        {
            // Delete associated references for SearchResults, Entities
            var assetIds = await assets.Select(x => x.Id.ToString()).ToListAsync();

            // Only entities whose AssociationType is Asset and whose AssociatedObjectId is one of
            // the asset ids; Contains on the list becomes an SQL IN clause.
            var entityQuery = Context.Entity
                .Where(ent =>
                    // If they are an Asset being exposed
                    assetIds.Contains(ent.AssociatedObjectId)
                    && ent.AssociationType == EntityAssociationType.Asset);
            var entityIds = await entityQuery.Select(x => x.Id.ToString()).ToListAsync();

            var assetSearchResults = Context.SearchResults
                .Where(sr => assetIds.Contains(sr.SourceId)
                    && sr.SourceType == SearchResultType.Asset.ToString());
            var entitySearchResults = Context.SearchResults
                .Where(sr => entityIds.Contains(sr.SourceId) 
                    && sr.SourceType == SearchResultType.Entity.ToString());
            
            // RemoveRange enumerates each query, loading the matching rows before marking them
            // deleted.
            Context.SearchResults.RemoveRange(assetSearchResults);
            Context.SearchResults.RemoveRange(entitySearchResults);
            await Context.SaveChangesAsync();
            
            Context.Entity.RemoveRange(entityQuery);
            await Context.SaveChangesAsync();
            
            // The assets query is executed again here, after the dependent rows were deleted and
            // saved.
            Context.BIAssets.RemoveRange(assets);
            await Context.SaveChangesAsync();
        }

        protected JProperty CreateJProp(string name, object value)
        {
            return new JProperty(name, value);
        }

        protected JProperty CreateJPropArray(string name)
        {
            return new JProperty(name, new JArray());
        }

        /// <summary>
        /// Builds an object of the form {"token": token, "value": value}.
        /// </summary>
        protected JObject CreateJParam(string token, string value)
        {
            var paramObj = new JObject();
            
            paramObj.Add(CreateJProp("token", token));
            paramObj.Add(CreateJProp("value", value));
            
            return paramObj;
        }

        /// <summary>
        /// Retrieves the BIAssetType Id by type and sub type
        /// </summary>
        /// <param name="type"></param>
        /// <param name="subType"></param>
        /// <returns></returns>
        protected int GetAssetTypeId(string type, string subType)
        {
            // Requires an exact match on both Type and SubType; when several rows match, the first
            // returned is used.
            var assetType = Context.BIAssetTypes.FirstOrDefault(x => x.Type == type && x.SubType == subType);
            if (assetType != null)
                return assetType.Id;
            // No match is a hard failure for the caller; there is no fallback type.
            throw new Exception($"Could not find BI Asset Type with Type: {type} and Sub Type: {subType}");
        }

        /// <summary>
        /// Adds default asset types for this connector's Type whose SubType is not stored yet;
        /// existing rows are never updated. Example: the defaults are Report and Dashboard and the
        /// database holds Report, so only Dashboard is added.
        /// </summary>
        protected async Task LoadAssetType()
        {
            var sourceSystemAssetTypes = GetSourceSystemAssetTypes();
            var currentSourceSystemAssetTypes = await Context.BIAssetTypes
                .Where(bIAssetType => bIAssetType.Type.Equals(Type))
                .ToListAsync();
            
            // The SubType comparison runs in memory on the loaded list, so it is an ordinal,
            // case-sensitive string match.
            var newSourceSystemAssetTypes = sourceSystemAssetTypes
                .Where(sourceSystemAssetType =>
                    currentSourceSystemAssetTypes.Any(
                        currentSourceSystemAssetType => currentSourceSystemAssetType.SubType.Equals(sourceSystemAssetType
                            .SubType)) == false)
                .ToList();

            // Skips the save when every default SubType already exists.
            if (!newSourceSystemAssetTypes.Any())
                return;

            Context.BIAssetTypes.AddRange(newSourceSystemAssetTypes);
            await Context.SaveChangesAsync();
        }

        private IEnumerable<BIAssetType> GetSourceSystemAssetTypes()
        {
            // Filtering is deferred; the default objects themselves are the instances later added
            // to the context.
            var biAssetTypeDefaultList = BiAssetTypeDefaults.Get();
            var sourceSystemAssetTypes = biAssetTypeDefaultList
                .Where(bIAssetTypeDefault => bIAssetTypeDefault.Type.Equals(Type));

            return sourceSystemAssetTypes;
        }

        /// <summary>
        /// Gets all records for the source system.
        /// </summary>
        /// <typeparam name="T">Type of record. Needs to implement ISourcedRecord.</typeparam>
        /// <returns>Source System specific records.</returns>
        public IQueryable<T> GetSourceSystemRecords<T>() where T: class, ISourcedRecord 
        {
            // Returns a composable query so callers can add filters, includes or ordering before
            // it runs.
            return Context
                .Set<T>()
                .Where(ent => ent.SourceSystemId == SourceSystemId);
        }

        public IQueryable<T> GetStaleSourceSystemRecords<T>() where T : class, ISourcedRecord 
        {
            // Uses a strict < against the run timestamp; in SQL a null LastSynced fails this test,
            // so never-stamped rows are not returned here, unlike HandleStaleAssetsAsync.
            return GetSourceSystemRecords<T>()
                .Where(ent => ent.LastSynced < SyncDateTimeOffset);
        }
        
        private IEnumerable<T> RemoveSourceSystemRecords<T>(string[] includeFields) where T : class, ISourcedRecord 
        {
            // Include paths load related navigations so they are tracked along with each record
            // being removed.
            var records = GetSourceSystemRecords<T>();
            
            foreach (var field in includeFields)
            {
                records = records.Include(field);
            }

            // RemoveRange enumerates the query and marks each row deleted; nothing is saved here.
            return Context.Set<T>().RemoveRange(records);
        }

        /// <summary>
        /// Reassigns each of the source's records to source id 1 and clears SourceItemId, leaving
        /// LastSynced untouched; nothing is saved here.
        /// </summary>
        private IEnumerable<T> InternalizeSourceSystemRecords<T>(string[] includeFields) where T : class, ISourcedRecord 
        {
            var records = GetSourceSystemRecords<T>();
            
            foreach (var field in includeFields)
            {
                records = records.Include(field);
            }

            foreach (var record in records)
            {
                record.SourceSystemId = 1;
                record.SourceItemId = null;
            }

            // Returns the query rather than the edited list, so enumerating the result runs a new
            // database query.
            return records;       
        }
        
        /// <summary>
        /// Remove or internalize all records associated with the source system.
        /// </summary>
        /// <param name="deleteRecords"></param>
        /// <param name="includeFields"></param>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        protected IEnumerable<T> CleanupSourceSystemRecords<T>(
            bool deleteRecords,
            params string[] includeFields) where T : class, ISourcedRecord
        {
            var results = deleteRecords ? 
                RemoveSourceSystemRecords<T>(includeFields) : 
                InternalizeSourceSystemRecords<T>(includeFields);

            return results;     
        }

        /// <summary>
        /// Cleanup all records of a particular kind of type that is not associated with a source system.
        /// </summary>
        /// <param name="deleteRecords"></param>
        /// <param name="recordsFilter"></param>
        /// <param name="internalizeCallback"></param>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        protected IEnumerable<T> CleanupNonSourceSystemRecords<T>(
            bool deleteRecords,
            Func<T, bool> recordsFilter,
            Func<T, T> internalizeCallback) where T: class
        {
            // The filter is a Func rather than an Expression, so Where runs in memory: every row
            // of T is loaded and then filtered.
            var records = Context.Set<T>();
            // The filtered sequence is lazy; RemoveRange or the loop enumerates it, and reading
            // the returned value enumerates it again.
            var filteredRecords = records.Where(recordsFilter);

            if (deleteRecords)
            {
                records.RemoveRange(filteredRecords);
            }
            else
            {
                // Unlink call
                foreach (var filteredRecord in filteredRecords)
                {
                    // The callback's return value is ignored, so it must change the record in
                    // place.
                    internalizeCallback(filteredRecord);
                }
            }
            
            return filteredRecords;
        }
        
        /// <summary>
        /// Save records by determining if they need to be added to the database,
        /// or updated in the database based on their Id's.
        /// </summary>
        /// <param name="newEntities"></param>
        /// <param name="includePaths"></param>
        /// <param name="reconciliationOverride"></param>
        /// <typeparam name="T"></typeparam>
        protected async Task AddOrUpdateSourcedRecordsAsync<T>(
            IEnumerable<T> newEntities,
            string[] includePaths = null,
            Action<T, T> reconciliationOverride = null) where T: class, ISourcedRecord
        {
            // Loads this source's existing records once, with any include paths, and matches
            // incoming records by SourceItemId. Matches are updated in place and the rest are
            // added. Nothing is saved, so the caller must call SaveChangesAsync.
            var dbEntities = Context.Set<T>();
            var relatedEntityQuery = GetSourceSystemRecords<T>();

            if (includePaths != null)
            {
                foreach (var includePath in includePaths)
                {
                    relatedEntityQuery = relatedEntityQuery.Include(includePath);
                }
            }
            
            var relatedEntities = await relatedEntityQuery.ToListAsync();

            foreach (var entity in newEntities)
            {
                // Linear search per incoming record. Records added in this loop are not put into
                // relatedEntities, so two incoming records with the same new SourceItemId are both
                // added.
                var relatedEntity = relatedEntities.FirstOrDefault(ent => ent.SourceItemId == entity.SourceItemId);

                if (relatedEntity != null)
                {
                    // SetValues also copies the key, so the incoming Id is aligned first; changing
                    // the key of a tracked entity makes EF throw.
                    entity.Id = relatedEntity.Id;
                    // Copies only scalar properties, including LastSynced as given by the incoming
                    // record; navigation collections are left to reconciliationOverride.
                    Context.Entry(relatedEntity).CurrentValues.SetValues(entity);
                    
                    // BiPortal specific reconciliation, e.g. for EntityRel, Roles, etc.
                    reconciliationOverride?.Invoke(relatedEntity, entity);
                }
                else
                {
                    dbEntities.Add(entity);
                }
            }
        }
        
        /// <summary>
        /// The filter stays an Expression so it is translated to SQL together with the source
        /// filter.
        /// </summary>
        protected async Task RemoveSourcedRecordsAsync<T>(Expression<Func<T, bool>> filter) where T : class, ISourcedRecord
        {
            var dbEntities = Context.Set<T>();
            var sourcedEntities = GetSourceSystemRecords<T>()
                .OrderBy(val => val.Id)
                .Where(filter);
            
            // Ensure all records in the list are deleted in batches;
            // removed records drop out of the query, so each pass takes the first batch
            var hasMore = false;
            
            // Deleted rows no longer match, so each pass takes the next batch. Example: 2500
            // matching rows give passes of 1000, 1000, 500, then one empty pass that ends the
            // loop.
            do
            {
                var batch = await sourcedEntities
                    .Take(REMOVE_BATCH_SIZE)
                    .ToListAsync();
                
                hasMore = batch.Any();
                
                dbEntities.RemoveRange(batch);
                await Context.SaveChangesAsync();
                
                batch = null;
            } while (hasMore);
            

        }

        /// <summary>
        /// Deletes every record of this source whose LastSynced differs from this run's timestamp.
        /// Records must therefore be stamped with SyncDateTimeOffset before this runs, or they are
        /// removed.
        /// </summary>
        protected async Task ReconcileSourcedRecordsAsync<T>() where T : class, ISourcedRecord
        {
            var dbEntities = Context.Set<T>();
            var syncTimeSnapshot = SyncDateTimeOffset;
            // Find any records that have not been updated as part of the current sync
            // and remove them from the database
            await RemoveSourcedRecordsAsync<T>(record => record.LastSynced != syncTimeSnapshot);
        }

        protected async Task RemoveSourcedRecordsAsync<T>(IEnumerable<string> sourceItemIdsToRemove) where T : class, ISourcedRecord
        {
            // Contains on the id list becomes an SQL IN clause inside each batch query.
            await RemoveSourcedRecordsAsync<T>(record => sourceItemIdsToRemove.Contains(record.SourceItemId));
        }
        
        /// <summary>
        /// Determines if this connector instance supports performance improvements
        /// related to stale asset handling.
        /// </summary>
        /// <returns></returns>
        private bool SupportsStaleAssetHandling()
        {
            // Versions last run before stale record handling was added won't support the functionality
            if (string.IsNullOrEmpty(Source.LastRunVersion))
                return false;
            
            // new Version throws FormatException on a string that is not a version, such as "abc".
            // Note that "2.3" compares lower than "2.3.0".
            var lastRunVersion = new Version(Source.LastRunVersion);
            return lastRunVersion >= ConnectorFeatureVersions.SupportsStaleRecordHandling;
        }
        
        #region IDisposable functionality
        public void Dispose()
        {
            // Suppressing finalization after an explicit Dispose stops the finalizer from running
            // Dispose(false) later.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~Connector()
        {
            // Passes false so the context, a managed object, is not touched from the finalizer
            // thread.
            Dispose(false);
        }

        protected virtual void Dispose( bool disposing )
        {
            if (_disposed)
                return;
        
            // Only the context is released, and only on an explicit Dispose.
            if (disposing) {
                Context?.Dispose();
            }
        
            _disposed = true;
        }
        
        #endregion
    }
}
