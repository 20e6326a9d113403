/*
 * Pulls items from a ThoughtSpot server and records them as BI assets for one source system. Run
 * drives the flow: it marks the run in progress, parses the source's JSON configuration, loads
 * asset types, and then calls LoadItems. LoadItems gets a token, gathers app parts, pinboards and
 * visualizations into the shared Assets list, and writes each one to the database as a new or
 * updated asset. ExtractConfig must run first because every request reads the Url, Upn and import
 * flags it sets. The token must exist before the pinboard and visualization requests, since their
 * URLs carry it.
 */
using BiPortal.Classes.Utils;
using BiPortal.Models.Entities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using static System.String;

namespace BiPortal.Classes.Connectors.ThoughtSpot
{
    internal class TsConnector : Connector, IConnector
    {
        /// <summary>
        /// A single static client is shared by every connector instance, so connections are reused
        /// across runs instead of being opened per request.
        /// </summary>
        private static readonly HttpClient _httpClient = new();
        private string TrustedToken { get; set; }
        private string Upn { get; set; }
        private string Url { get; set; }
        private bool ImportAppParts { get; set; }
        private bool ImportPinboards { get; set; }
        private bool ImportVizs { get; set; }
        /// <summary>
        /// Starts empty and is replaced in LoadItems; the login URLs for pinboards and
        /// visualizations embed this value.
        /// </summary>
        private string AuthToken { get; set; } = string.Empty;
        /// <summary>
        /// Collects items from every enabled import. SyncItems walks it once at the end.
        /// </summary>
        private List<FormattedItem> Assets { get; set; }
        private JObject Configuration { get; set; }

        internal TsConnector(int sourceSystemId) : base(sourceSystemId, "ThoughtSpot")
        {
            Assets = [];
        }

        public async Task Run()
        {
            // When CanRun is false the method returns before any status is set, so no progress,
            // completion or error is recorded.
            if (!CanRun) { return; }
            try
            {
                await SetInProgress();
                // Must come before LoadItems, which reads Url, Upn, TrustedToken and the three
                // import flags filled here.
                ExtractConfig(Source.Configuration);
                await LoadAssetType();
                var syncCount = await LoadItems();
                // The count is every collected item, whether it was created or updated.
                await SetCompleted(syncCount, true);
            }
            catch (Exception ex)
            {
                // Failures from any step, including non-success HTTP statuses and JSON errors, end
                // the run here instead of reaching the caller.
                await SetError(ex);
            }
        }

        private async Task<int> LoadItems()
        {
            // Generated first because both GetPinboards and GetVisualizationsForPinboard put it in
            // their request URLs.
            AuthToken = await GenerateToken();
            GetAppParts();
            await GetPinboards();
            return await SyncItems();
        }

        private void GetAppParts()
        {
            if (ImportAppParts)
            {
                LogMessage("Creating App Parts");
                Assets.AddRange(AppPart.GetAppParts(Url).Select(x => new FormattedItem { Id = x.Id, Name = x.Name, Type = "App Part", Url = x.Url, EmbedUrl = x.EmbedUrl }));
            }
        }

        private async Task GetPinboards()
        {
            var requestUrl = $"{Url}/callosum/v1/session/login/token?username={Upn}&auth_token={AuthToken}&redirect_url={Url}/callosum/v1/tspublic/v1/metadata/listobjectheaders";
            // Fetched whatever the flags say, because ImportVizs needs the pinboard ids even when
            // ImportPinboards is false.
            var pinboards = await GetRequest<List<Pinboard>>(requestUrl);
            if (ImportPinboards)
            {
                LogMessage("Loading Pinboards");
                // For pinboard id p1, Url becomes {Url}/#/pinboard/p1/ and EmbedUrl becomes
                // {Url}/#/embed/viz/p1/.
                Assets.AddRange(pinboards.Select(x => new FormattedItem { Id = x.Id, Name = x.Name, Type = "Pinboard", Url = $"{Url}/#/pinboard/{x.Id}/", EmbedUrl = $"{Url}/#/embed/viz/{x.Id}/" }));
            }
            if (ImportVizs)
            {
                // One request per pinboard, awaited in turn, so time grows with the number of
                // pinboards.
                foreach (var pinboard in pinboards)
                {
                    await GetVisualizationsForPinboard(pinboard.Id);
                }
            }
        }

        private async Task GetVisualizationsForPinboard(string pinboardId)
        {
            LogMessage($"Loading Visualizations for Pinboard '{pinboardId}'");
            var requestUrl = $"{Url}/callosum/v1/session/login/token?username={Upn}&auth_token={AuthToken}&redirect_url={Url}/callosum/v1/tspublic/v1/metadata/listvizheaders?id={pinboardId}&type=PINBOARD_ANSWER_BOOK&category=ALL";
            var visualizations = await GetRequest<List<Visualization>>(requestUrl);
            // The Url opens the parent pinboard; only EmbedUrl targets the visualization. Pinboard
            // p1 and visualization v2 give {Url}/#/embed/viz/p1/v2. The name comes from
            // Title.Value.Text.
            Assets.AddRange(visualizations.Select(x => new FormattedItem
            {
                Id = x.Id,
                Name = x.Title.Value.Text,
                Type = "Visualization",
                Url = $"{Url}/#/pinboard/{pinboardId}/",
                EmbedUrl = $"{Url}/#/embed/viz/{pinboardId}/{x.Id}"
            }));
        }

        /// <summary>
        /// A non-success status throws from EnsureSuccessStatusCode. DateParseHandling.None keeps
        /// date-like strings as plain strings instead of converting them.
        /// </summary>
        private async Task<T> GetRequest<T>(string requestUrl)
        {
            try
            {
                using var response = await _httpClient.GetAsync(requestUrl);
                response.EnsureSuccessStatusCode();
                var jsonResponse = await response.Content.ReadAsStringAsync();
                return JsonConvert.DeserializeObject<T>(jsonResponse, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
            }
            catch (Exception ex)
            {
                throw ex;
            }

        }

        private async Task<int> SyncItems()
        {
            // Loads only ids and type ids, once, so the existence check for each item runs in
            // memory instead of as a query per item.
            var existingAssets = await Context.BIAssets
                .Where(x => x.SourceSystemId == Source.Id)
                .Select(x => new { x.SourceItemId, x.BIAssetTypeId })
                .ToListAsync();

            foreach (var item in Assets)
            {
                var assetTypeId = GetAssetTypeId("ThoughtSpot", item.Type);
                // A match needs both the source id and the asset type, so the same id under
                // another type is created as a new asset.
                if (existingAssets.Any(x => x.SourceItemId == item.Id && x.BIAssetTypeId == assetTypeId))
                {
                    await UpdateItem(item, assetTypeId);
                }
                else
                {
                    await CreateItem(item);
                }
            }
            return Assets.Count;
        }

        private async Task CreateItem(FormattedItem item)
        {
            // New assets start unpublished with empty tag and expert lists. Embed parameters are
            // built from an empty JSON array.
            var newItem = new BIAsset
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
                BIAssetTypeId = GetAssetTypeId("ThoughtSpot", item.Type),
                SourceItemId = item.Id,
                EmbedParameters = CreateUpdateEmbedParamsJson(item, "[]")
            };
            await AddBiAssetAsync(newItem);
        }

        private async Task UpdateItem(FormattedItem item, int assetTypeId)
        {
            // Queries again by the full key. If the row is gone, nothing is written, yet the item
            // still counts toward the synced total.
            var asset = await Context.BIAssets.FirstOrDefaultAsync(x => x.SourceItemId == item.Id && x.BIAssetTypeId == assetTypeId && x.SourceSystemId == Source.Id);
            if (asset != null)
            {
                asset.Name = item.Name;
                asset.UpdatedDate = DateTime.UtcNow;
                asset.UpdatedBy = Source.RegisterAssetsAs;
                asset.Connection = CreateConnectionJson(item);
                // Passes the stored parameters so that other saved keys are kept and only EmbedUrl
                // is added or replaced.
                asset.EmbedParameters = CreateUpdateEmbedParamsJson(item, asset.EmbedParameters);
                asset.BIAssetTypeId = GetAssetTypeId("ThoughtSpot", item.Type);
                await UpdateBiAssetAsync(asset);
            }
        }
        /// <summary>
        /// Builds an object whose action has type Url and one parameter that maps the {{Url}}
        /// placeholder to the item's URL.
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
        private string CreateUpdateEmbedParamsJson(FormattedItem item, string embedParamsSerialized)
        {
            // The input must be a JSON array. The "[]" passed on create gives an empty list.
            var embedParams = JsonConvert.DeserializeObject<List<EmbedParameter>>(embedParamsSerialized);
            // An empty EmbedUrl leaves the existing parameters unchanged.
            if (item.EmbedUrl != string.Empty) { AddUpdateEmbedParam(embedParams, "EmbedUrl", item.EmbedUrl); }

            return JsonConvert.SerializeObject(embedParams, CamelCaseSettings);
        }
        private static void AddUpdateEmbedParam(List<EmbedParameter> embedParams, string key, string value)
        {
            // Matches on Id, so a key already present is overwritten instead of added a second
            // time.
            var param = embedParams.FirstOrDefault(x => x.Id == key);
            if (param == null)
            {
                param = new EmbedParameter { Id = key, Value = value };
                embedParams.Add(param);
            }
            else
            {
                param.Value = value;
            }
        }
        private async Task<string> GenerateToken()
        {
            // Posts the secret key, full access level and user name as a form body. The plain
            // response body is returned as the token.
            var request = new HttpRequestMessage(HttpMethod.Post, $"{Url}/callosum/v1/session/auth/token")
            {
                Content = CreateBodyContent($"secret_key={TrustedToken}&access_level=FULL&username={Upn}")
            };
            request.Headers.Add("Accept", "text/plain");
            request.Headers.Add("X-Requested-By", "ThoughtSpot");

            using var response = await _httpClient.SendAsync(request);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync();
        }

        private StringContent CreateBodyContent(string body)
        {
            return new StringContent(body, System.Text.Encoding.UTF8, "application/x-www-form-urlencoded");
        }

        private void ExtractConfig(string configuration)
        {
            // Invalid JSON throws here and is handled by the catch in Run.
            Configuration = JObject.Parse(configuration);
            Upn = Configuration.GetValueAsType<string>("Upn");
            // Trailing slashes are trimmed so that appended paths such as /callosum/... never
            // produce a double slash; "x/" becomes "x".
            Url = Configuration.GetValueAsType<string>("Url").TrimEnd('/');
            TrustedToken = Configuration.GetValueAsType<string>("TrustedToken");
            ImportAppParts = Configuration.GetValueAsType<bool>("ImportAppParts");
            ImportPinboards = Configuration.GetValueAsType<bool>("ImportPinboards");
            ImportVizs = Configuration.GetValueAsType<bool>("ImportVizs");
            HttpUtils.SetConnectionLeaseLifetime(Url);
        }
    }

    /// <summary>
    /// Matches the shape of the visualization header entries. Newtonsoft matches JSON names to
    /// these properties case-insensitively, and the title text sits nested under Title.Value.Text.
    /// </summary>
    public class Visualization
    {
        public VizTitle Title { get; set; }
        public string Id { get; set; }
    }

    public class VizTitle
    {
        public VizValue Value { get; set; }
    }
    public class VizValue
    {
        public string Text { get; set; }
    }
}
