/*
 * Copies assets from an external SQL Server database into the portal's BIAssets for one source
 * system. Run parses the source's JSON configuration and opens a CustomAssetsDb on the configured
 * server and schema. It then rewrites that database's exported tag and term tables from the
 * portal's Context in pages of 100, and after that reads custom assets in pages of 20. Each custom
 * asset is matched to a BIAsset by source system id and by its Id as a string, then either created
 * or merged in place. Configuration and CaDb are shared state, so ExtractConfig and
 * InitializeDatabase must run before any sync step.
 */
using BiPortal.Classes.Connectors.CustomAssets.CustomAssetsDbContext;
using BiPortal.Classes.Connectors.CustomAssets.CustomAssetsEntities;
using BiPortal.Classes.Utils;
using BiPortal.Models;
using BiPortal.Models.Entities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;

namespace BiPortal.Classes.Connectors.CustomAssets {
  /// <summary>
  /// Source, Context, CanRun, the status setters and the JSON, asset-type and add/update helpers
  /// used below are not declared in this class and come from Connector.
  /// </summary>
  public class CustomAssetsConnector : Connector, IConnector {

    private List<Asset> CustomAssets { get; set; }
    /// <summary>
    /// Filled by ExtractConfig at the start of each run, and read for the connection string, the
    /// schema and the TryToPublish flag.
    /// </summary>
    private CustomAssetsConfiguration Configuration { get; set; }
    /// <summary>
    /// Created in InitializeDatabase; every sync step reads or writes the external database through
    /// it.
    /// </summary>
    private CustomAssetsDb CaDb { get; set; }

    internal CustomAssetsConnector(int sourceSystemId) : base(sourceSystemId, string.Empty) { }

    /// <summary>
    /// Does nothing and reports no status when CanRun is false; otherwise an exception from any
    /// step is caught and passed to SetError instead of reaching the caller.
    /// </summary>
    public async Task Run() {
      if (!CanRun) return;

      try {
        await SetInProgress();

        ExtractConfig(Source.Configuration);

        InitializeDatabase();

        int syncCount = await LoadItems();

        // The reported count is the custom asset total read after syncing, not the number of items
        // created or updated.
        await SetCompleted(syncCount, true);
      } catch (Exception ex) {
        await SetError(ex);
      }
    }

    /// <summary>
    /// Both branches encrypt the connection, validate the server certificate, turn pooling off and
    /// tag the connection with the source name; only the second branch adds a user id and the
    /// decrypted password.
    /// </summary>
    private string GetConnectionString() {
      if (Configuration.UseIntegratedSecurity)
        return "Server=" + Configuration.Server + ";Initial Catalog=" + Configuration.Database + ";" +
                      "Integrated Security=true;" +
                      "TrustServerCertificate=False;" +
                      "Pooling=False;" +
                      "MultipleActiveResultSets=False;" +
                      "Encrypt=True;" +
                      "Connection Timeout=30;" +
                      "Application Name=" + Source.Name + ";";
      else
        return "Server=" + Configuration.Server + ";Initial Catalog=" + Configuration.Database + ";" +
                      "TrustServerCertificate=False;" +
                      "Pooling=False;" +
                      "MultipleActiveResultSets=False;" +
                      "Encrypt=True;" +
                      "Connection Timeout=30;" +
                      "Application Name=" + Source.Name + ";" +
                      "User ID=" + Configuration.Username + ";" +
                      "Password=" + Utils.Encryption.Decrypt(Configuration.Password);
    }

    private void InitializeDatabase() {
      LogMessage("Getting database connection of " + Source.Name + " source system");
      var conString = GetConnectionString();
      CaDb = new CustomAssetsDb(conString, Configuration.Schema);
    }

    private async Task<int> LoadItems() {
      CustomAssets = new List<Asset>();

      // Tags and terms are exported before assets are read, so the external tables hold the
      // portal's current lists during the asset pass.
      await SyncDependentItems();

      await SyncItems();

      return await CaDb.GetTotalCustomAssets();
    }

    private async Task SyncDependentItems() {
      await SyncTags();
      await SyncTerms();
    }

    /// <summary>
    /// Clears the exported tags, then copies portal tags ordered by Id in pages of 100, advancing
    /// the offset by the rows received. With 250 tags the pages hold 100, 100 and 50, and the short
    /// page ends the loop; with exactly 200, a third query returns no rows and an empty batch is
    /// added before the loop stops.
    /// </summary>
    private async Task SyncTags() {
      await CaDb.ClearExportedTags();

      var count = 0;
      var goToNextPage = true;

      while (goToNextPage) {
        var exportTags = await
          Context.Tags.OrderBy(x => x.Id).Skip(count).Take(100)
            .Select(x => new ExportedTag {
              ExportedTagId = x.Id,
              ExportedTagName = x.Value
            }).ToListAsync();

        await CaDb.AddExportedTags(exportTags);

        count += exportTags.Count;

        if (exportTags.Count < 100) goToNextPage = false;
      }
    }

    /// <summary>
    /// Uses the same paging as SyncTags; each exported term also carries its parent id and the
    /// display name of its term set, read through the TermSet navigation.
    /// </summary>
    private async Task SyncTerms() {
      await CaDb.ClearExportedTerms();

      var count = 0;
      var goToNextPage = true;

      while (goToNextPage) {
        var exportedTerms = await
          Context.Terms.Include(x => x.TermSet).OrderBy(x => x.Id).Skip(count).Take(100)
            .Select(x => new ExportedTerm {
              ExportedTermId = x.Id,
              ExportedTermName = x.DisplayName,
              ExportedTermParentId = x.ParentId,
              ExportedTermSetName = x.TermSet.DisplayName
            }).ToListAsync();

        await CaDb.AddExportedTerms(exportedTerms);

        count += exportedTerms.Count;

        if (exportedTerms.Count < 100) goToNextPage = false;
      }
    }

    /// <summary>
    /// Turns is the ceiling of the total divided by 20: for 45 assets it is 2 + 1 = 3, with offsets
    /// 0, 20 and 40, and a total of 0 runs no pages. The total is read once, before the first page.
    /// </summary>
    private async Task SyncItems() {
      var totalCustomAssets = await CaDb.GetTotalCustomAssets();

      var take = 20;
      var turns = (totalCustomAssets / take) + ((totalCustomAssets % take) > 0 ? 1 : 0);

      for (var skip = 0; turns-- > 0; skip += take) {
        await CreateOrUpdateItemAsync(skip, take);
      }
    }

    private async Task CreateOrUpdateItemAsync(int skip, int take) {
      // Source item ids are queried again for every page, and each asset's int Id is compared with
      // them as a string.
      var existingItemIds = await Context.BIAssets
        .Where(biAsset => biAsset.SourceSystemId == this.Source.Id)
        .Select(biAsset => biAsset.SourceItemId).ToListAsync();

      var customAssets = await CaDb.GetCustomAssetsAsync(skip, take);

      foreach (var customAsset in customAssets) {
        if (existingItemIds.Contains(customAsset.Id.ToString()))
          await UpdateItem(customAsset);
        else
          await CreateItem(customAsset);
      }
    }

    /// <summary>
    /// Loads the matching BIAsset with its terms and returns without change if none is found. Name,
    /// description, connection JSON and asset type are overwritten, while experts, embed
    /// parameters, terms and tags are merged, so values already on the BIAsset stay even when the
    /// source no longer lists them.
    /// </summary>
    private async Task UpdateItem(Asset customAsset) {
      var relatedAsset = await Context.BIAssets
      .Include(asset => asset.BIAssetTerms)
      .Where(biAsset => biAsset.SourceSystemId == this.Source.Id && biAsset.SourceItemId == customAsset.Id.ToString())
      .FirstOrDefaultAsync();

      if (relatedAsset == null) return;

      relatedAsset.Name = customAsset.Name;
      relatedAsset.Description = customAsset.Description;
      relatedAsset.UpdatedDate = DateTime.UtcNow;
      relatedAsset.UpdatedBy = Source.RegisterAssetsAs;
      relatedAsset.Connection = CreateConnectionJson(customAsset);
      relatedAsset.BIAssetTypeId = GetAssetTypeId(customAsset.Type, customAsset.SubType);
      relatedAsset.Experts = CreateOrUpdateExperts(customAsset.AssetExperts, relatedAsset.Experts);
      relatedAsset.EmbedParameters = CreateOrUpdateEmbedParameters(customAsset.AssetEmbedParameters, relatedAsset.EmbedParameters);
      relatedAsset.BIAssetTerms = await GetTermsListAsync(customAsset.AssetTerms, relatedAsset.BIAssetTerms);

      // Tags are loaded by a second query on the same Id; the existing tag values and the incoming
      // tag strings are joined and de-duplicated before ManagedTagsUtility builds the new tag
      // list.
      var assetWithTags = await Context.BIAssets
      .Include(val => val.BIAssetTags)
      .Where(val => val.Id == relatedAsset.Id)
      .FirstOrDefaultAsync();

      var combinedTags = assetWithTags.BIAssetTags
        .Select(tag => tag.Value)
        .Concat(
            customAsset.AssetTags.Select(assetTag => assetTag.Tag)
        )
        .Distinct();

      relatedAsset.BIAssetTags = assetWithTags.BIAssetTags = await new ManagedTagsUtility(Context, false).CreateTagListAsync(combinedTags);

      // An asset qualifies for publishing only when it has at least one term and TryToPublish is
      // on in the configuration.
      var isValidToPublish = customAsset.AssetTerms != null && customAsset.AssetTerms.Count > 0 && Configuration.TryToPublish;

      // Publishing is only switched on here: an already published asset keeps its publisher and
      // date, and nothing in this method unpublishes it.
      if (isValidToPublish && relatedAsset.IsPublished == false) {
        relatedAsset.IsPublished = true;
        relatedAsset.PublishedBy = Source.RegisterAssetsAs;
        relatedAsset.PublishedDate = DateTime.UtcNow;
      }

      await UpdateBiAssetAsync(relatedAsset);
    }

    /// <summary>
    /// Builds a new BIAsset using the same publish rule as UpdateItem; the publisher and publish
    /// date are filled only when that rule holds.
    /// </summary>
    private async Task CreateItem(Asset customAsset) {
      var isValidToPublish = customAsset.AssetTerms != null && customAsset.AssetTerms.Count > 0 && Configuration.TryToPublish;

      var asset = new BIAsset {
        IsPublished = isValidToPublish,

        Name = customAsset.Name,
        Description = customAsset.Description,
        RegisteredDate = DateTime.UtcNow,
        RegisteredBy = Source.RegisterAssetsAs,
        UpdatedBy = Source.RegisterAssetsAs,
        Connection = CreateConnectionJson(customAsset),
        BIAssetTypeId = GetAssetTypeId(customAsset.Type, customAsset.SubType),
        SourceItemId = customAsset.Id.ToString(),
        EmbedParameters = CreateOrUpdateEmbedParameters(customAsset.AssetEmbedParameters),
        Experts = CreateOrUpdateExperts(customAsset.AssetExperts),
        BIAssetTerms = await GetTermsListAsync(customAsset.AssetTerms)
      };

      if (isValidToPublish) {
        asset.PublishedBy = Source.RegisterAssetsAs;
        asset.PublishedDate = DateTime.UtcNow;
      }

      // AssetTags must be a non-null collection here, since Select throws on null and Run would
      // then report the error.
      asset.BIAssetTags = await new ManagedTagsUtility(Context, false).CreateTagListAsync(customAsset.AssetTags.Select(assetTag => assetTag.Tag));

      await AddBiAssetAsync(asset);
    }

    /// <summary>
    /// Starts from a copy of the existing terms, or an empty list, and adds each portal Term whose
    /// Id is among the asset's TermIds and is not already present. TermIds with no matching Term
    /// are skipped, and existing terms are never removed.
    /// </summary>
    private async Task<List<Term>> GetTermsListAsync(IEnumerable<AssetTerm> assetTerms, IEnumerable<Term> exsitingTermsList = null) {
      var resultTermsList = new List<Term>();

      if (exsitingTermsList != null)
        resultTermsList = exsitingTermsList.ToList();

      if (assetTerms == null || assetTerms.Count() == 0)
        return resultTermsList;

      var assetTermIds = assetTerms.Select(assetTerm => assetTerm.TermId).ToList();
      var biAssetTerms = await Context.Terms.Where(term => assetTermIds.Contains(term.Id)).ToListAsync();

      foreach (var biAssetTerm in biAssetTerms) {
        if (resultTermsList.Contains(biAssetTerm))
          continue;

        resultTermsList.Add(biAssetTerm);
      }

      return resultTermsList;
    }

    /// <summary>
    /// Built with CreateJProp and CreateJParam: an action object with type Url and a params array
    /// whose single entry pairs the {{Url}} placeholder with the asset's Url.
    /// </summary>
    private string CreateConnectionJson(Asset customAsset) {
      JObject jConnection = new JObject();

      #region onclick
      JObject jOnClick = new JObject();

      jOnClick.Add(CreateJProp("type", "Url"));
      JArray jUrlParams = new JArray();
      jUrlParams.Add(CreateJParam("{{Url}}", customAsset.Url));

      jOnClick.Add("params", jUrlParams);

      jConnection.Add(CreateJProp("action", jOnClick));
      #endregion

      return jConnection.ToString();
    }

    /// <summary>
    /// Returns the stored JSON untouched when there are no incoming parameters; otherwise each
    /// parameter updates the entry with the same Id or is appended. For example, stored a=1 with
    /// incoming a=2 and b=3 gives a=2 and b=3, and stored ids absent from the source are kept.
    /// </summary>
    private string CreateOrUpdateEmbedParameters(IEnumerable<AssetEmbedParameter> assetEmbedParameters, string serializedAssetEmbedParams = "[]") {
      if (assetEmbedParameters == null || assetEmbedParameters.Count() == 0)
        return serializedAssetEmbedParams;

      var deserializedAssestEmbedParams = JsonConvert.DeserializeObject<List<EmbedParameter>>(serializedAssetEmbedParams);

      foreach (var formattedAssetEmbedParameter in assetEmbedParameters.Select(assetEmbedParameter => new EmbedParameter { Id = assetEmbedParameter.Key, Value = assetEmbedParameter.Value })) {
        var deserializedAssetEmbedParam = deserializedAssestEmbedParams.Where(deserializedAssetEmbedParam => deserializedAssetEmbedParam.Id == formattedAssetEmbedParameter.Id).FirstOrDefault();
        if (deserializedAssetEmbedParam == null)
          deserializedAssestEmbedParams.Add(formattedAssetEmbedParameter);
        else
          deserializedAssetEmbedParam.Value = formattedAssetEmbedParameter.Value;
      }

      return JsonConvert.SerializeObject(deserializedAssestEmbedParams, CamelCaseSettings);
    }

    /// <summary>
    /// Adds incoming expert user ids to the stored Guid array, keeping existing order and skipping
    /// duplicates; a null stored value is read as an empty array, and with no incoming experts the
    /// stored value is returned as it is.
    /// </summary>
    private string CreateOrUpdateExperts(IEnumerable<AssetExpert> assetExperts, string serializedExperts = "[]") {
      if (assetExperts == null || assetExperts.Count() == 0)
        return serializedExperts;

      var deserializedExperts = JsonConvert.DeserializeObject<List<Guid>>(serializedExperts ?? "[]");

      foreach (var assetExpertId in assetExperts.Select(expert => expert.UserId)) {
        if (deserializedExperts.Contains(assetExpertId))
          continue;

        deserializedExperts.Add(assetExpertId);
      }

      return JsonConvert.SerializeObject(deserializedExperts);
    }

    #region "ExtractConfig"
    /// <summary>
    /// A JSON parse failure is rethrown and reaches the catch in Run.
    /// </summary>
    private void ExtractConfig(string configuration) {
      try {
        Configuration = JsonConvert.DeserializeObject<CustomAssetsConfiguration>(configuration);
      } catch (Exception ex) {
        throw ex;
      }
    }
    #endregion
  }
}
