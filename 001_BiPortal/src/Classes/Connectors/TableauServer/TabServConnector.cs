/*
 * Syncs Tableau Server workbooks and views into the portal's asset table for one source system. A
 * run reads the source's JSON settings and signs in. It then pages through all workbooks, fetches
 * each workbook's views, turns them into items, and creates or updates one asset per item before
 * signing out. The token, settings and workbook list live on the instance and are rebuilt on each
 * run, so overlapping runs on one instance would share them.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Text.Json.Nodes;
using System.Net.Http;
using Newtonsoft.Json;
using System.Xml.Linq;
using BiPortal.Models.Entities;
using Newtonsoft.Json.Linq;
using JsonSerializer = System.Text.Json.JsonSerializer;
using BiPortal.Models;
using System.Linq;
using System.Data.Entity;
using Tag = BiPortal.Models.Entities.Tag;

namespace BiPortal.Classes.Connectors.TableauServer; 

class TabServConnector : Connector, IConnector {
	private TabServConfiguration Config { get; set; }
	private int PageSize => 100;
	private LoginToken LoginToken { get; set; }
	private List<Workbook> Workbooks { get; set; }

	/// <summary>
	/// One HttpClient is shared by every instance, so the auth and cache headers are set on each
	/// request message rather than on the client.
	/// </summary>
	static readonly HttpClient _httpClient = new();

	internal TabServConnector(int sourceSystemId) : base(sourceSystemId, AssetTypes.TabServ) {
	}

	/// <summary>
	/// The steps run in a fixed order: mark the run in progress, read the settings, load the asset
	/// type, then sync. Any exception from these steps is recorded through SetError instead of
	/// being rethrown.
	/// </summary>
	public async Task Run() {
		if (!CanRun)
			return;
		try {
			await SetInProgress();
			ExtractConfig(Source.Configuration);
			await LoadAssetType();
			int syncCount = await LoadItems();
			await SetCompleted(syncCount, true);
		}
		catch (Exception ex) { await SetError(ex); }
	}

	private async Task<int> LoadItems() {
		var itemCount = 0;
		// The list is reset on each run so that workbooks from an earlier run are not synced
		// again.
		Workbooks = new();
		
		// Sign-in sits outside the try block. A failed sign-in therefore skips sign-out, while any
		// later failure still signs out before the exception propagates.
		await SignIn();
		try {
			await GetWorkbooksForSite();
			await GetViewsForWorkbooks();
			itemCount = await SyncItems();
		}
		finally {
			await SignOut();
		}
		return itemCount;
	}

	/// <summary>
	/// Items are matched by their Tableau id within this source: known ids are updated and new ones
	/// are created. The returned count covers both.
	/// </summary>
	private async Task<int> SyncItems() {
		List<FormattedItem> items = GetFormattedItems();
		var existingItemIds = Context.BIAssets.Where(x => x.SourceSystemId == Source.Id).Select(x => x.SourceItemId);
		var formattedIds = items.Select(x => x.Id);

		foreach (var item in items) {
			if (existingItemIds.Contains(item.Id)) await UpdateItem(item);
			else await CreateItem(item);
		}

		var deletedIds = existingItemIds.Where(x => formattedIds.Contains(x) == false);

		return items.Count;
	}

	private async Task UpdateItem(FormattedItem item) {
		BIAsset asset = Context.BIAssets.FirstOrDefault(x => x.SourceItemId == item.Id && x.SourceSystemId == Source.Id);
		if (asset != null) {
			asset.Name = item.Name;
			asset.UpdatedDate = DateTime.UtcNow;
			asset.UpdatedBy = Source.RegisterAssetsAs;
			asset.Connection = CreateConnectionJson(item);

			var assetWithTags = await Context.BIAssets
				.Include(val => val.BIAssetTags)
				.FirstOrDefaultAsync(val => val.Id == asset.Id);
			// The asset's tag collection is replaced wholesale by the list built from item.Tags.
			// View items, and workbooks when tag sync is off, pass an empty list.
			asset.BIAssetTags = assetWithTags.BIAssetTags = await new Utils.ManagedTagsUtility(Context, false).CreateTagListAsync(item.Tags);

			asset.BIAssetTypeId = GetAssetTypeId(AssetTypes.TabServ, item.Type);
			await this.UpdateBiAssetAsync(asset);
		}
	}

	private async Task CreateItem(FormattedItem item) {
		// New assets start unpublished, with empty JSON arrays for experts and embed parameters.
		BIAsset asset = new() {
			IsPublished = false,
			Name = item.Name,
			RegisteredDate = DateTime.UtcNow,
			UpdatedDate = DateTime.UtcNow,
			RegisteredBy = Source.RegisterAssetsAs,
			UpdatedBy = Source.RegisterAssetsAs,
			Connection = CreateConnectionJson(item),
			Experts = "[]",
			BIAssetTypeId = GetAssetTypeId(AssetTypes.TabServ, item.Type),
			SourceItemId = item.Id,
			EmbedParameters = "[]",
			BIAssetTags = await new Utils.ManagedTagsUtility(Context, false).CreateTagListAsync(item.Tags)
		};

		await this.AddBiAssetAsync(asset);
	}

	/// <summary>
	/// Builds an action of type Url whose params array holds one entry pairing {{Url}} with the
	/// item's link, all nested under action. The resulting JSON text is what gets stored on the
	/// asset.
	/// </summary>
	private string CreateConnectionJson(FormattedItem item) {
		JObject connection = new JObject();
		JObject action = new JObject();
		JArray p = new JArray();
		action.Add(CreateJProp("type", "Url"));
		p.Add(CreateJParam("{{Url}}", item.Url));
		action.Add("params", p);
		connection.Add(CreateJProp("action", action));
		return connection.ToString();
	}

	private async Task SignIn() {
		var request = new HttpRequestMessage(HttpMethod.Post, $"{Config.RestApiUrl}/auth/signin");
		request.Headers.Add("Cache-Control", "no-cache");
		// With a personal access token, the Username and Password settings carry the token name
		// and secret.
		if (Config.UsePat) request.Content = TabServRequests.PATSignInRequest(Config.Username, Config.Password, Config.ContentUrl);
		else request.Content = TabServRequests.UserPassSignInRequest(Config.Username, Config.Password, Config.ContentUrl);

		using (HttpResponseMessage response = await _httpClient.SendAsync(request)) {
			string messageContent = await response.Content.ReadAsStringAsync();
			// A failed status throws with the response body as the message. On success, the parsed
			// token replaces any previous one.
			if (response.IsSuccessStatusCode) {
				LoginToken = TabServResponses.GetTokenFromSignIn(messageContent);
			}
			else throw new Exception(messageContent);
		}
	}

	/// <summary>
	/// Ends the session of the last sign-in; a failure here does not fail the run.
	/// </summary>
	private async Task SignOut() {
		var request = new HttpRequestMessage(HttpMethod.Post, $"{Config.RestApiUrl}/auth/signout");
		request.Headers.Add("X-Tableau-Auth", LoginToken.Token);
		try {
			using (await _httpClient.SendAsync(request)) { }
		}
		catch (Exception) { }
	}

	private async Task GetWorkbooksForSite() {
		if (LoginToken.Expiring()) await SignIn();
		// The first page is requested without a page number, and its pagination block tells how
		// many more pages to fetch.
		var request = new HttpRequestMessage(HttpMethod.Get, $"{Config.RestApiUrl}/sites/{LoginToken.SiteId}/workbooks?pageSize={PageSize}");
		request.Headers.Add("X-Tableau-Auth", LoginToken.Token);

		using (HttpResponseMessage response = await _httpClient.SendAsync(request)) {
			string messageContent = await response.Content.ReadAsStringAsync();
			if (response.IsSuccessStatusCode) {
				Pagination pagination = TabServResponses.GetPaginationFromResponse(messageContent);
				Workbooks.AddRange(TabServResponses.GetWorkbooksFromResponse(messageContent));
				// Later pages are fetched one after another. For example, 250 workbooks at 100 per
				// page means pages 2 and 3 are fetched here.
				if (pagination.TotalPages > 1) {
					for (int i = 2; i <= pagination.TotalPages; i++) {
						await GetPagedWorkbooksForSite(i);
					}
				}
			}
			else throw new Exception(messageContent);
		}
	}

	private async Task GetPagedWorkbooksForSite(int pageNumber) {
		// The token is re-checked on every page because a long listing can outlast it.
		if (LoginToken.Expiring()) await SignIn();
		var request = new HttpRequestMessage(HttpMethod.Get, $"{Config.RestApiUrl}/sites/{LoginToken.SiteId}/workbooks?pageSize={PageSize}&pageNumber={pageNumber}");
		request.Headers.Add("X-Tableau-Auth", LoginToken.Token);

		using (HttpResponseMessage response = await _httpClient.SendAsync(request)) {
			string messageContent = await response.Content.ReadAsStringAsync();
			if (response.IsSuccessStatusCode) {
				Workbooks.AddRange(TabServResponses.GetWorkbooksFromResponse(messageContent));
			}
			else throw new Exception(messageContent);
		}
	}

	private async Task GetViewsForWorkbooks() {
		// Views are requested one workbook at a time, and a failure for any workbook aborts the
		// whole run.
		foreach (var workbook in Workbooks)
			await GetViewsForWorkbook(workbook);
	}

	private async Task GetViewsForWorkbook(Workbook workbook) {
		if (LoginToken.Expiring()) await SignIn();
		var request = new HttpRequestMessage(HttpMethod.Get, $"{Config.RestApiUrl}/sites/{LoginToken.SiteId}/workbooks/{workbook.Id}/views");
		request.Headers.Add("X-Tableau-Auth", LoginToken.Token);

		using (HttpResponseMessage response = await _httpClient.SendAsync(request)) {
			string messageContent = await response.Content.ReadAsStringAsync();
			if (response.IsSuccessStatusCode) {
				workbook.Views.AddRange(TabServResponses.GetViewsFromResponse(messageContent));
			}
			else throw new Exception(messageContent);
		}
	}

	private List<FormattedItem> GetFormattedItems() {
		var formattedItems = new List<FormattedItem>();

		// Workbooks that have no views are skipped entirely.
		foreach (var workbook in Workbooks.Where(x => x.Views.Count > 0)) {
			// A workbook shown with tabs becomes one item linking to its first view. Otherwise
			// each view becomes its own item and the workbook itself is not stored.
			if (workbook.ShowTabs) {
				// Removing "sheets/" turns a view content URL such as Sales/sheets/Overview into
				// Sales/Overview under ViewUrl.
				FormattedItem item = new() {
					Id = workbook.Id,
					Name = workbook.Name,
					Type = AssetTypes.Workbook,
					Url = Config.ViewUrl + "/" + workbook.Views.First().ContentUrl.Replace("sheets/", ""),
				};
				// Workbook tags are copied only when tag sync is enabled. View items never get
				// tags.
				if (Config.SyncWorkbookTags) item.Tags = workbook.Tags;					
				formattedItems.Add(item);
			}
			else {
				formattedItems.AddRange(workbook.Views.Select(view => (new FormattedItem {
					Id = view.Id,
					Name = view.Name,
					Type = AssetTypes.View,
					Url = Config.ViewUrl + "/" + view.ContentUrl.Replace("sheets/", "")
				}))
			);

			}
		}


		return formattedItems;
	}

	private void ExtractConfig(string configuration) {
		Config = JsonConvert.DeserializeObject<TabServConfiguration>(configuration);
		// This is called with the API URL right after the settings are read, before any request is
		// sent to that server.
		Utils.HttpUtils.SetConnectionLeaseLifetime(Config.RestApiUrl);
	}
}
