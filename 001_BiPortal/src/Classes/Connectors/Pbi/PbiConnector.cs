/*
 * Fills the portal's asset table from one Power BI source system. Run marks the sync as in
 * progress, reads the source's JSON configuration, loads the asset types and then calls LoadItems.
 * LoadItems gets a token and walks the workspaces and apps, adding each listed dashboard, tile,
 * report, dataset and Q&A item to Items. Only after that does SyncItems match Items against the
 * assets already stored for the source, and it updates or creates them. Config, Credentials and
 * Items are instance state set in that order, so a request made before LoadItems would have no
 * credentials.
 */
using BiPortal.Classes.Utils;
using BiPortal.Models.Entities;
using Microsoft.Rest;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace BiPortal.Classes.Connectors.Pbi
{
    /// <summary>
    /// Reads the workspaces and apps the signed-in account can see from the Power BI REST API and
    /// creates or updates one asset per dashboard, report, tile, dataset and Q&amp;A item the
    /// configuration asks for.
    /// </summary>
    internal class PbiConnector : Connector, IConnector
    {
        /// <summary>
        /// One static client shared by all connector instances. The token is attached to each
        /// request message in GetRequest, not to the client, so instances with different sources
        /// don't share an authorization header.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient();
        private PbiConfiguration Config { get; set; }
        private TokenCredentials Credentials { get; set; }
        private List<FormattedItem> Items { get; set; }

        internal PbiConnector(int sourceSystemId) : base(sourceSystemId, AssetTypes.PowerBI)
        {
        }

        public async Task Run()
        {
            // When the base class says the connector can't run, it returns without changing the
            // sync status.
            if (!CanRun)
            {
                return;
            }

            try
            {
                // Marks the sync first, so that a failure while reading the configuration is still
                // recorded by SetError against this run.
                await SetInProgress();
                ExtractConfig(Source.Configuration);
                await LoadAssetType();
                // Any exception from the token request, an API call or the database lands in the
                // catch below, so the run ends in the error state instead of completing.
                int syncCount = await LoadItems();
                await SetCompleted(syncCount, true);
            }
            catch (Exception ex)
            {
                await SetError(ex);
            }
        }

        private async Task<int> LoadItems()
        {
            // Items is reset on each call, so one run never carries items over from an earlier run
            // of the same instance.
            Items = new List<FormattedItem>();
            // The token must be in place before the first GetRequest, which applies it to every
            // message.
            Credentials = await new PbiAuth(Config).GetTokenCredentials();

            if (Config.ShouldGetWorkspaces)
            {
                LogMessage("Loading Workspaces");
                foreach (var group in PbiResponses.GetValues(await GetRequest(Paths.ApiBaseUrl + "/groups")))
                {
                    // Each group id from the listing becomes one workspace to read. With an empty
                    // "value" array, no workspace is read.
                    await GetWorkspaceItems((string)group["id"]);
                }
            }

            if (Config.ShouldGetApps)
            {
                LogMessage("Loading Apps");
                foreach (var app in PbiResponses.GetValues(await GetRequest(Paths.ApiBaseUrl + "/apps")))
                {
                    // Apps use the app-level import flags and never read datasets, so an app gives
                    // only dashboards, reports and tiles.
                    await GetAreaItems(AreaType.App, Paths.ApiBaseUrl + "/apps/" + app["id"], (string)app["id"], Config.ImportAppDashboards, Config.ImportAppReports, Config.ImportAppTiles);
                }
            }

            return await SyncItems();
        }

        private async Task GetWorkspaceItems(string groupId)
        {
            var apiUrl = Paths.RequestUri + groupId;
            await GetAreaItems(AreaType.Workspace, apiUrl, groupId, Config.ImportDashboards, Config.ImportReports, Config.ImportTiles);

            // The dataset listing is requested only when Dataset items, Q&A items or both are
            // wanted. GetDatasets then picks which items to make from each dataset.
            if (Config.ImportDatasets || Config.ImportQnA)
            {
                Items.AddRange(PbiResponses.GetDatasets(await GetRequest(apiUrl + "/datasets"), PbiResponses.GetAreaUrl(AreaType.Workspace, groupId), Config.ImportDatasets, Config.ImportQnA));
            }
        }

        /// <summary>
        /// Tiles are listed per dashboard, so dashboards are read whenever tiles are wanted.
        /// </summary>
        private async Task GetAreaItems(AreaType areaType, string apiUrl, string areaId, bool dashboards, bool reports, bool tiles)
        {
            var areaUrl = PbiResponses.GetAreaUrl(areaType, areaId);

            if (dashboards || tiles)
            {
                // Materialised with ToList, so the dashboard listing is parsed once even though
                // both the dashboard branch and the tile loop use it.
                var dashboardItems = PbiResponses.GetDashboards(await GetRequest(apiUrl + "/dashboards"), areaType, areaUrl).ToList();
                if (dashboards)
                {
                    Items.AddRange(dashboardItems);
                }

                if (tiles)
                {
                    foreach (var dashboard in dashboardItems)
                    {
                        // One extra request per dashboard. Tile links are built under the
                        // dashboard's own Url, not under the area.
                        Items.AddRange(PbiResponses.GetTiles(await GetRequest($"{apiUrl}/dashboards/{dashboard.Id}/tiles"), areaType, dashboard.Url));
                    }
                }
            }

            if (reports)
            {
                Items.AddRange(PbiResponses.GetReports(await GetRequest(apiUrl + "/reports"), areaType, areaUrl));
            }
        }

        private async Task<string> GetRequest(string requestUrl)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, requestUrl);
            await Credentials.ProcessHttpRequestAsync(request, CancellationToken.None);

            using (var response = await _httpClient.SendAsync(request))
            {
                // The body is read before the status is checked, so on failure the exception
                // message holds the API's error text.
                var messageContent = await response.Content.ReadAsStringAsync();
                if (response.IsSuccessStatusCode)
                {
                    return messageContent;
                }

                // The throw ends LoadItems before SyncItems runs. Items gathered so far in this
                // run are then never written.
                throw new Exception(messageContent);
            }
        }

        private async Task<int> SyncItems()
        {
            // A dataset and its Q&A share one id, so items are matched by id and asset type.
            var existingAssets = await Context.BIAssets
                .Where(x => x.SourceSystemId == Source.Id)
                .Select(x => new { x.SourceItemId, x.BIAssetTypeId })
                .ToListAsync();

            // The existing keys are read once before the loop, so each item is decided by the
            // database state at the start of the sync.
            foreach (var item in Items)
            {
                var assetTypeId = GetAssetTypeId(AssetTypes.PowerBI, item.Type);
                // Example: a dataset with id "d1" gives a Dataset item and a QnA item. Each one
                // resolves to its own asset type id, so the two are matched to, and stored as,
                // separate assets.
                if (existingAssets.Any(x => x.SourceItemId == item.Id && x.BIAssetTypeId == assetTypeId))
                {
                    await UpdateItem(item, assetTypeId);
                }
                else
                {
                    await CreateItem(item, assetTypeId);
                }
            }

            // The count covers every item handled, whether it was created or updated.
            return Items.Count;
        }

        private async Task CreateItem(FormattedItem item, int assetTypeId)
        {
            // New assets start unpublished, with empty tag and expert arrays. Embed parameters are
            // built from an empty list, so they hold at most the EmbedUrl.
            var asset = new BIAsset
            {
                IsPublished = false,
                Name = item.Name,
                RegisteredDate = DateTime.UtcNow,
                UpdatedDate = DateTime.UtcNow,
                RegisteredBy = Source.RegisterAssetsAs,
                UpdatedBy = Source.RegisterAssetsAs,
                Connection = CreateConnectionJson(item),
                Tags = "[]",
                Experts = "[]",
                BIAssetTypeId = assetTypeId,
                SourceItemId = item.Id,
                EmbedParameters = CreateUpdateEmbedParamsJson(item, "[]")
            };

            await AddBiAssetAsync(asset);
        }

        private async Task UpdateItem(FormattedItem item, int assetTypeId)
        {
            // Looks the asset up again with the same id, type and source filter as in SyncItems.
            // If the asset is gone by now, nothing is written.
            var asset = await Context.BIAssets.FirstOrDefaultAsync(x => x.SourceItemId == item.Id && x.BIAssetTypeId == assetTypeId && x.SourceSystemId == Source.Id);
            if (asset != null)
            {
                asset.Name = item.Name;
                asset.UpdatedDate = DateTime.UtcNow;
                asset.UpdatedBy = Source.RegisterAssetsAs;
                asset.Connection = CreateConnectionJson(item);
                // Passes in the stored parameters, so parameters added to the asset outside this
                // connector are kept.
                asset.EmbedParameters = CreateUpdateEmbedParamsJson(item, asset.EmbedParameters);
                await UpdateBiAssetAsync(asset);
            }
        }

        /// <summary>
        /// Builds an action object of type "Url" with one parameter that maps "{{Url}}" to the
        /// item's link, using the base class helpers CreateJProp and CreateJParam.
        /// </summary>
        private string CreateConnectionJson(FormattedItem item)
        {
            var json = new JObject();
            var action = new JObject();
            var param = new JArray();

            action.Add(CreateJProp("type", "Url"));
            param.Add(CreateJParam("{{Url}}", item.Url));
            action.Add("params", param);
            json.Add(CreateJProp("action", action));
            return json.ToString();
        }

        /// <summary>
        /// Existing embed parameters are kept; only EmbedUrl is replaced or added, and only when
        /// the item has one.
        /// </summary>
        private string CreateUpdateEmbedParamsJson(FormattedItem item, string embedParamsSerialized)
        {
            // Example: stored [{id: EmbedUrl, value: a}, {id: X}] and an item with EmbedUrl b give
            // EmbedUrl b, and X is kept unchanged.
            var embedParams = JsonConvert.DeserializeObject<List<EmbedParameter>>(embedParamsSerialized);
            // Dataset items carry an empty EmbedUrl, so on update their stored EmbedUrl parameter
            // is left as it was.
            if (!string.IsNullOrEmpty(item.EmbedUrl))
            {
                var param = embedParams.FirstOrDefault(x => x.Id == "EmbedUrl");
                if (param == null)
                {
                    embedParams.Add(new EmbedParameter { Id = "EmbedUrl", Value = item.EmbedUrl });
                }
                else
                {
                    param.Value = item.EmbedUrl;
                }
            }

            // Written back with the base class camel-case settings, the same as for new assets.
            return JsonConvert.SerializeObject(embedParams, CamelCaseSettings);
        }

        private void ExtractConfig(string configuration)
        {
            // Run calls this before LoadAssetType and LoadItems, which read Config. A
            // configuration that doesn't parse throws into Run's catch.
            Config = JsonConvert.DeserializeObject<PbiConfiguration>(configuration);
            HttpUtils.SetConnectionLeaseLifetime(Paths.ApiBaseUrl);
        }
    }
}
