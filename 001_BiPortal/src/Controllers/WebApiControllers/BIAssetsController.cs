/*
 * Serves the asset endpoints of the portal: list views, single-asset reads, creation, bulk edit,
 * deletion, sharing and embed tokens. List endpoints pass the non-empty query-string pairs to
 * AssetSqlQuery, chain SelectBy, JoinBy, WhereBy and OrderBy in that order, and run the result
 * against db. The allowed-asset filter comes from GetAllowedBIAssetIds as SQL text, built from the
 * request's ispublished and navterm values and the caller's object ids. Single-asset endpoints
 * call HasAccessToAsset, which runs that SQL narrowed to one asset id and answers NotFound when
 * the id is absent, the same answer as for a missing asset. Create and delete endpoints save
 * first, then keep the glossary, the search results and the usage log in step with the saved or
 * removed asset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using System.Data.Entity;
using BiPortal.Classes;
using BiPortal.Classes.Queries;
using BiPortal.Classes.Utils;
using BiPortal.Models;
using BiPortal.Models.DTOs;
using Newtonsoft.Json;
using BiPortal.Classes.DirectoryServices;
using BiPortal.Classes.EmbedApi;
using BiPortal.Classes.Search;
using BiPortal.Models.Entities;
using BiPortal.Models.DTOs.Assets;
using BiPortal.Models.DTOs.Tags;
using BiPortal.Models.Enums;
using BiPortal.Models.Extensions;
using Serilog;
using WebApiThrottle;
using BiPortal.Classes.Notifications.Types;
using BiPortal.Classes.DataGlossary;

namespace BiPortal.Controllers.WebApiControllers
{
  /// <summary>
  /// Read endpoints need the Consumer role. Write endpoints need Publisher or Administrator and
  /// also carry RequireStandardNode. UsageSummary and getAudience need Administrator.
  /// </summary>
  public class BIAssetsController : BaseController
  {
    //GET api/biassets/board
    [Route("api/biassets/board")]
    [HttpGet]
    [BipAuthorize(AllowedRoles = RoleTypes.Consumer)]
    public async Task<IHttpActionResult> Board()
    {
      // Pairs with empty values are dropped before AssetSqlQuery sees them, so ?tags=&sort=name
      // passes only sort.
      var queryValues = Request.GetQueryNameValuePairs().Where(x => x.Value.Length > 0).ToList();
      // The result is SQL text that selects the allowed asset ids, not a list of ids;
      // AssetSqlQuery takes it as a string.
      var allowedBIAssetIds = await GetAllowedBIAssetIds();
      var userId = GetUserId().ToString();
      // The final SelectBy argument is an asset id: list endpoints pass 0, and GetAudience passes
      // the requested asset.
      var query = new AssetSqlQuery(queryValues)
        .SelectBy(QueryType.Board, userId, allowedBIAssetIds, 0)
        .JoinBy()
        .WhereBy()
        .OrderBy();
      // The query runs synchronously here even though the action is async.
      var result = query.ExecuteAssetCardQuery(db);
      
      return Ok(result);
    }


    // GET api/BIAssets/settings
    [Route("api/biassets/settings")]
    [HttpGet]
    [BipAuthorize(AllowedRoles = RoleTypes.Consumer)]
        public async Task<IHttpActionResult> GetDefaultAssetViewAsync()
        {
            var settings = await AssetBoardSettings.GetAsync(db);
            return Ok(settings);
        }


    [Route("api/biassets/search")]
    [HttpGet]
    [BipAuthorize(AllowedRoles = RoleTypes.Consumer)]
    public async Task<IHttpActionResult> Search() {
      var queryValues = Request.GetQueryNameValuePairs().Where(x => x.Value.Length > 0).ToList();
      var allowedBIAssetIds = await GetAllowedBIAssetIds();
      var userId = GetUserId().ToString();

      List<AssetCard> result;
      // Only query building and execution are inside the try, so a failure there is checked
      // against the full-text search status.
      try {
        var query = new AssetSqlQuery(queryValues)
                .SelectBy(QueryType.Search, userId, allowedBIAssetIds, 0)
                .JoinBy()
                .WhereBy()
                .OrderBy();
        result = query.ExecuteAssetCardQuery(db);
        return Ok(result);
      }
      catch (Exception ex) {
        // handle search errors gracefully
        var searchStatus = await db.Database.SqlQuery<SearchStatus>(SearchCommands.CheckSearchStatus).SingleAsync();
        // If any of the four flags is false, the client receives a 500 carrying the message
        // SearchNotConfigured. When all four are true, the original exception is raised again.
        if(!(searchStatus.FtcStatus && searchStatus.FtsStatus && searchStatus.FtiStatus && searchStatus.FtiEnabled)) {
          return InternalServerError(new Exception("SearchNotConfigured"));
        }
        throw ex;
      }

    }

    // GET api/biassets/favourites
    [Route("api/biassets/favourites")]
    [HttpGet]
    [BipAuthorize(AllowedRoles = RoleTypes.Consumer)]
    public async Task<IHttpActionResult> GetFavourites()
    {
      var queryValues = Request.GetQueryNameValuePairs().Where(x => x.Value.Length > 0).ToList();
      var allowedBIAssetIds = await GetAllowedBIAssetIds();
      var userId = GetUserId().ToString();

      var query = new AssetSqlQuery(queryValues)
        .SelectBy(QueryType.Favourites, userId, allowedBIAssetIds, 0)
        .JoinBy()
        .WhereBy()
        .OrderBy();

      try {
        var result = query.ExecuteAssetCardQuery(db);
        return Ok(result);
      }
      catch (Exception ex) {
        throw ex;
      }
    }



    // GET api/BIAssets/getSingleAsset?Id = x
    [Route("api/biassets/getSingleAsset")]
    [HttpGet]
    [BipAuthorize(AllowedRoles = RoleTypes.Consumer)]
    [ResponseType(typeof(BIAssetDto))]
    public async Task<IHttpActionResult> GetBIAsset() {
      // The asset id comes from the Id query value. If it is missing or not an integer, assetId
      // stays 0.
      int assetId = 0;
      if (Request.TryGetQueryValue("Id", out var assetIdValue) && int.TryParse(assetIdValue, out var Id)) assetId = Id;
      // Tags, terms and the draft area are included so that the DTO built below can read them
      // without further queries.
      var baseQuery = db.BIAssets.ApplyRequestFilters(Request)
        .Include(y => y.BIAssetTags).Include(y => y.BIAssetTerms).Include(y => y.DraftArea);

      var biasset = await baseQuery.FirstOrDefaultAsync(x => x.Id == assetId);
      if (biasset == null) return NotFound();
      // The tag collection is replaced with the filtered list before the DTO is built, so the DTO
      // sees only the tags this caller may see.
      biasset.BIAssetTags = await GetAllowedTagsAsync(biasset.BIAssetTags);



      var biAssetDto = new BIAssetDto(biasset);
      if (biAssetDto == null)
      {
        return NotFound();
      }

      // The source system type is filled in here, separately from the DTO constructor.
      var ss = await db.SourceSystems.FindAsync(biAssetDto.SourceSystemId);
      biAssetDto.SourceSystemType = ss.Type;

      // The AssetInfo usage entry is written only when logType=assetInfo, and it is written before
      // the access check below.
      if (Request.TryGetQueryValue("logType", out var logType) && logType == "assetInfo")
      {
        await log.LogUsageAsync(biasset.Id, LogType.AssetInfo, new Guid());
      }

      // Access is checked last. A caller without access gets NotFound, the same as for a missing
      // asset.
      var hasAccess = await HasAccessToAsset(biasset);
      if (hasAccess) return Ok(biAssetDto);
      return NotFound();
    }

    // GET api/biassets/getName/{id}
    [Route("api/biassets/getName/{id}")]
    [HttpGet]
    [BipAuthorize(AllowedRoles = RoleTypes.Consumer)]
    [ResponseType(typeof(BIAsset))]
    public async Task<IHttpActionResult> GetBIAssetName(int id) {

      // Only the name is returned, after the same access check as the full read.
      BIAsset biAsset = await db.BIAssets.FindAsync(id);

      if (biAsset == null) {
        return NotFound();
      }

      var hasAccess = await HasAccessToAsset(biAsset);
      if (hasAccess) return Ok(biAsset.Name);
      return NotFound();
    }

    [Route("api/biassets/card/{id}")]
    [HttpGet]
    [BipAuthorize(AllowedRoles = RoleTypes.Consumer)]
    [ResponseType(typeof(AssetCard))]
    public async Task<IHttpActionResult> GetBIAssetCard(int id) {
      // The terms are loaded because the card's Terms list is folded from them below.
      var asset = db.BIAssets.Include(y => y.BIAssetTerms)
        .FirstOrDefault(x => x.Id == id);
      if (asset == null) return NotFound();

      var hasAccess = await HasAccessToAsset(asset);
      if (!hasAccess) return NotFound();

      var type = await db.BIAssetTypes.FindAsync(asset.BIAssetTypeId);
      var ss = await db.SourceSystems.FindAsync(asset.SourceSystemId);
      // The library is looked up with the asset's type id as its key; GetEmbedToken does the same.
      var lib = await db.AssetLibraries.FindAsync(asset.BIAssetTypeId);
      // Takes the eight latest YearMonthId rows and sorts them back into ascending order in
      // memory. For months 1 to 10 this keeps 3 to 10, oldest first. The result is stored on the
      // card as a JSON string.
      var usage = db.AssetUsages.Where(x => x.AssetId == asset.Id).OrderByDescending(x => x.YearMonthId).Take(8).ToList().OrderBy(x => x.YearMonthId)
            .Select(x => new { x.Interactions, x.UniqueInteractions, x.YearMonthId });

      var directoryActions = DirectoryServicesFactory.GetActions();
      var curUserId = directoryActions.GetCurrentUserId();

      // IsFavourite is true when a favourite row exists for this asset and the current user.
      var fav = await db.UserFavourites.FirstOrDefaultAsync(x => x.AssetId == id && x.User == curUserId);

      // Each term is folded into the accumulating list by ConvertTermsToTaggedTermSets, starting
      // from an empty list.
      var termSets = new TermSets();
      var card = new AssetCard {
        Id = asset.Id,
        AssetTypeId = type.Id,
        Category = type.Category,
        Connection = asset.Connection,
        Experts = asset.Experts,
        Icon = type.Icon,
        IconColor = type.IconColor,
        Name = asset.Name,
        SubType = type.SubType,
        Tags = asset.Tags,
        Terms = asset.BIAssetTerms.Aggregate(new List<TaggedTermSet>(), (current, item) => termSets.ConvertTermsToTaggedTermSets(current, item)),
        Type = type.Type,
        ShowLink = type.ShowLink,
        SourceSystemId = ss.Id,
        SourceSystemType = ss.Type,
        EmbedParameters = asset.EmbedParameters,
        EmbedAsset = false,
        OAuthProxyId = asset.OAuthProxyId,
        Usage = JsonConvert.SerializeObject(usage),
        IsFavourite = fav != null
      };

      // The first matching rule turns embedding off; it is on only when no rule matches. Example:
      // the type embeds assets and the library is valid and has embedding, but the library
      // requires an OAuth proxy and the type's OAuthProxyIds is exactly "[]", so EmbedAsset is
      // false. The comparison is a plain string match against "[]".
      if (asset.DoNotEmbed) card.EmbedAsset = false;
      else if (!type.EmbedAssets) card.EmbedAsset = false;
      else if (lib == null || !lib.IsValid || !lib.HasEmbedding) card.EmbedAsset = false;
      else if (lib.RequiresOAuthProxy && type.OAuthProxyIds == "[]") card.EmbedAsset = false;
      else if (lib.RequiresHttpCall && type.HttpCallId == 0) card.EmbedAsset = false;
      else card.EmbedAsset = true;

      return Ok(card);
    }
    // PUT api/BIAssets/bulk
    [Route("api/biassets/bulk")]
    [HttpPut]
    [RequireStandardNode]
    [BipAuthorize(AllowedRoles = RoleTypes.Publisher | RoleTypes.Administrator)]
    public async Task<IHttpActionResult> BulkEditAssetsAsync([FromBody] AssetBulkEditDto bulkEdit) {
      if (!ModelState.IsValid) {
        return BadRequest("Invalid data structure provided.");
      }

      // The bulk edit is configured with the context, the target asset ids and the new values,
      // then applied with the current user's id.
      var bulkEditOperation = new AssetBulkEdit()
        .WithContext(db)
        .WithAssets(bulkEdit.AssetIds)
        .WithValues(bulkEdit.Values);

      var userId = DirectoryServicesFactory.GetActions().GetCurrentUserId();
      await bulkEditOperation.UpdateAsync(userId);

      return StatusCode(HttpStatusCode.NoContent);
    }
    // POST api/BIAssets/bulkvalues
    [Route("api/biassets/bulkvalues")]
    [HttpPost]
    [RequireStandardNode]
    [BipAuthorize(AllowedRoles = RoleTypes.Publisher | RoleTypes.Administrator)]
    public async Task<IHttpActionResult> CreateBulkValueListAsync([FromBody] IEnumerable<int> assetIds) {
      // Experts and Tags are always offered. Term sets and the custom attributes shared by all
      // assets are appended after them.
      IList<AssetBulkEditValueSchemaDto> result = new List<AssetBulkEditValueSchemaDto> {
        new AssetBulkEditValueSchemaDto { Label = "Experts", Type = "Experts" },
        new AssetBulkEditValueSchemaDto { Label = "Tags", Type = "Tags" }
      };

      // Ids with no matching asset are skipped. The type's custom attribute types are included for
      // the intersection below.
      var relatedAssets = await db.BIAssets
        .Include(asset => asset.BIAssetType.CustomAttributeTypes)
        .Where(asset => assetIds.Contains(asset.Id))
        .ToListAsync();

      // Every term set flagged IsBiAsset is offered, whichever assets were sent.
      var relatedTermSets = await db.TermSets.Where(termSet => termSet.IsBiAsset).Include(termSet => termSet.Terms).ToListAsync();
      foreach (var termset in relatedTermSets) {
        result.Add(new AssetBulkEditValueSchemaDto { Label = termset.DisplayName, Type = "Termsets", RelatedData = termset });
      }

      // Distinct compares collection references here. Assets of the same type resolve to one
      // tracked type entity, so they add a single collection. The sequence is lazy and is
      // evaluated again at each use below.
      var relatedCustomAttributeTypes = relatedAssets
        .Select(asset => asset.BIAssetType.CustomAttributeTypes)
        .Distinct();
      if (relatedCustomAttributeTypes.Any()) {
        // get types that are common between all assets
        var commonCustomAttributeTypeIds = new List<int>(relatedCustomAttributeTypes
          .SelectMany(relatedType => relatedType
          .Select(val => val.Id))
        );
        foreach (var customAttributeTypes in relatedCustomAttributeTypes) {
          var currentCustomAttributeTypeIds = customAttributeTypes.Select(val => val.Id);
          commonCustomAttributeTypeIds.RemoveAll(typeId => !currentCustomAttributeTypeIds.Contains(typeId));
        }

        // convert into edit dtos
        var commonCustomAttributeTypes = relatedCustomAttributeTypes
          .SelectMany(val => val)
          .Distinct()
          .Where(val => commonCustomAttributeTypeIds.Contains(val.Id));
        foreach (var customAttributeType in commonCustomAttributeTypes) {
          result.Add(new AssetBulkEditValueSchemaDto {
            Label = customAttributeType.Name,
            Type = "CustomAttributes",
            RelatedData = customAttributeType.CreateDto()
          });
        }
      }
      

      return Ok(result);
    }


    // POST api/BIAssets/add
    [Route("api/biassets/add")]
    [HttpPost]
    [ResponseType(typeof(int))]
    [RequireStandardNode]
    [BipAuthorize(AllowedRoles = RoleTypes.Publisher | RoleTypes.Administrator)]
    public async Task<IHttpActionResult> AddBiAsset(AssetWizard assetWizard) {
      if (!ModelState.IsValid) {
        return BadRequest(ModelState);
      }

      // The XSS check runs only after model validation has passed, and its error text is appended
      // to the message.
      var xssResult = assetWizard.IsXssSafe();
      if (!xssResult.IsSafe) return BadRequest($"Asset contains potential cross-site scripting. {xssResult.Error}");

      var directoryActions = DirectoryServicesFactory.GetActions();
      var curUserId = directoryActions.GetCurrentUserId();

      // Requires a source system row whose Type is Internal; every asset created here is attached
      // to it.
      var internalSourceSystem = db.SourceSystems.FirstOrDefault(ss => ss.Type == ConnectorTypes.Internal.ToString());

      // The asset is created unpublished, with no publish date or publisher and no terms. Tag
      // values become Tag entities through ManagedTagsUtility.
      var asset = new BIAsset
      {
        Id = 0,
        IsPublished = false,
        Name = assetWizard.Name,
        Description = assetWizard.Description,
        RegisteredDate = DateTime.UtcNow,
        UpdatedDate = DateTime.UtcNow,
        RegisteredBy = curUserId,
        UpdatedBy = curUserId,
        Connection = assetWizard.Connection,
        Experts = assetWizard.Experts.SerializeValues(),
        BIAssetTags = await new ManagedTagsUtility(db, false).CreateTagListAsync(assetWizard.Tags.Select(val => val.Value), curUserId),
        BIAssetTypeId = assetWizard.BiAssetTypeId,
        DraftAreaId = assetWizard.DraftAreaId,
        SourceSystemId = internalSourceSystem.Id,
        SourceItemId = string.Empty,
        DoNotEmbed = false,
        EmbedParameters = assetWizard.EmbedParameters,
        OAuthProxyId = 0
      };

      db.BIAssets.Add(asset);


      // Saving first lets the database assign asset.Id. The glossary sync, search result and usage
      // log below all depend on that id.
      await db.SaveChangesAsync();
      await GlossarySync.SyncAssetsAsync(db, asset.Id);
      await AssetSearchResult.CreateUpdateResult(asset, db); 
      await log.LogUsageAsync(asset.Id, LogType.AssetCreate, new Guid());
      return Ok(asset.Id);
    }
    // POST api/BIAssets/addandpublish
    [Route("api/biassets/addAndPublish")]
    [HttpPost]
    [ResponseType(typeof(int))]
    [RequireStandardNode]
    [BipAuthorize(AllowedRoles = RoleTypes.Publisher | RoleTypes.Administrator)]
    public async Task<IHttpActionResult> AddAndPublishBiAsset(BIAssetDto assetDto)
    {
      if (!ModelState.IsValid)
      {
        return BadRequest(ModelState);
      }

      var xssResult = assetDto.IsXssSafe();
      if (!xssResult.IsSafe) return BadRequest($"Asset contains potential cross-site scripting. {xssResult.Error}");

      var directoryActions = DirectoryServicesFactory.GetActions();
      var curUserId = directoryActions.GetCurrentUserId();

      var internalSourceSystem = db.SourceSystems.FirstOrDefault(ss => ss.Type == ConnectorTypes.Internal.ToString());

      // Get term objects from ids
      var termIds = new List<int>();
      // Term ids from every tagged term set are flattened into one list. Ids with no Term row are
      // dropped by the query below.
      foreach (var taggedTermSet in assetDto.Terms)
      {
        termIds.AddRange(taggedTermSet.Terms);
      }

      var terms = db.Terms.Where(x => termIds.Contains(x.Id)).ToList();

      // Unlike AddBiAsset, this sets the published flag, date and publisher, attaches the terms,
      // and takes DoNotEmbed and OAuthProxyId from the DTO.
      var asset = new BIAsset
      {
        Id = 0, //0: InMemory Asset, Cannot be 0 for DB
        IsPublished = true,
        Name = assetDto.Name,
        Description = assetDto.Description,
        RegisteredDate = DateTime.UtcNow,
        UpdatedDate = DateTime.UtcNow,
        PublishedDate = DateTime.UtcNow,
        RegisteredBy = curUserId,
        UpdatedBy = curUserId,
        PublishedBy = curUserId,
        Connection = assetDto.Connection,
        Experts = assetDto.Experts.SerializeValues(),
        BIAssetTags = await new ManagedTagsUtility(db, false).CreateTagListAsync(assetDto.Tags.Select(val => val.Value), curUserId),
        BIAssetTerms = terms,
        BIAssetTypeId = assetDto.BiAssetTypeId,
        DraftAreaId = assetDto.DraftAreaId,
        SourceSystemId = internalSourceSystem.Id,
        SourceItemId = string.Empty,
        DoNotEmbed = assetDto.DoNotEmbed,
        EmbedParameters = assetDto.EmbedParameters,
        OAuthProxyId = assetDto.OAuthProxyId
      };

      db.BIAssets.Add(asset);

      // Saving comes first for the same reason as in AddBiAsset: the follow-up calls need the
      // generated id.
      await db.SaveChangesAsync();
      await GlossarySync.SyncAssetsAsync(db, asset.Id);
      await AssetSearchResult.CreateUpdateResult(asset, db); 
      await log.LogUsageAsync(asset.Id, LogType.AssetCreate, new Guid());
      return Ok(asset.Id);
    }

    // POST api/BIAssets/bulk/delete
    [Route("api/biassets/bulk/delete")]
    [HttpPost]
    [ResponseType(typeof(void))]
    [RequireStandardNode]
    [BipAuthorize(AllowedRoles = RoleTypes.Publisher | RoleTypes.Administrator)]
    public async Task<IHttpActionResult> DeleteBiAssets([FromBody] IEnumerable<int> assetIds)
    {
      if (!ModelState.IsValid) return BadRequest(ModelState); //Error if ModelState is invalid
      if (assetIds == null) return BadRequest("Invalid ids string."); //Validates if the id is present

      var relatedAssets = await db.BIAssets.Where(asset => assetIds.Contains(asset.Id)).ToListAsync();
      if (relatedAssets == null) return BadRequest("Could not find any related assets."); //Validates if the item exists in the DB
      // Duplicate ids also fail this check. For example, [5,5] finds one row against a count of 2
      // and returns BadRequest.
      if(relatedAssets.Count != assetIds.Count()) return BadRequest("Could not retrieve the same amount of provided assets."); //Validates if the item exists in the DB
      
      // Access to every asset is checked before anything is changed, so one inaccessible asset
      // stops the whole batch with nothing removed.
      foreach(var asset in relatedAssets) {
        var hasAccess = await HasAccessToAsset(asset);
        if (!hasAccess) return NotFound(); //If the current user is not a publisher of this asset and not an Admin, quit.
      }

      //Update related glossary terms & Remove all Usage Logs Entries
      foreach (var asset in relatedAssets) {
        await GlossarySync.DeleteAssetsAsync(db, asset.Id);
        await AssetSearchResult.DeleteResult(asset.Id, db);
        // Loading the usage logs puts them in the context, so they are tracked when the asset is
        // removed.
        await db.Entry(asset).Collection(s => s.UsageLogs).LoadAsync();
      }

      // All removals are committed by a single SaveChanges.
      db.BIAssets.RemoveRange(relatedAssets); //Deletes the asset from the DB
      await db.SaveChangesAsync();

      return Ok();

    }

    // DELETE api/BIAssets/delete?Id=x
    [Route("api/biassets/delete")]
    [HttpDelete]
    [ResponseType(typeof(void))]
    [RequireStandardNode]
    [BipAuthorize(AllowedRoles = RoleTypes.Publisher | RoleTypes.Administrator)]
    public async Task<IHttpActionResult> DeleteBIAsset(int id)
    {
      int assetId = 0;
      // The lookup reads the Id query value itself. If that value is missing or unparsable,
      // assetId stays 0.
      if (Request.TryGetQueryValue("Id", out var assetIdValue) && int.TryParse(assetIdValue, out var Id)) assetId = Id;
      // Every filtered asset is materialised, and the match by id happens in memory.
      var baseQuery = await db.BIAssets.ApplyRequestFilters(Request).ToListAsync();
      var biAsset = baseQuery.FirstOrDefault(x => x.Id == assetId);

      if (biAsset == null) return NotFound();

      // The delete usage entry is written before the access check below.
      await log.LogUsageAsync(biAsset.Id, LogType.AssetDelete, new Guid());

      var hasAccess = await HasAccessToAsset(biAsset);
      if (!hasAccess) return NotFound(); //If the current user is not a publisher of this asset and not an Admin, quit

      // Glossary terms and the search result are updated before the asset is removed. The usage
      // logs are loaded so the context tracks them.
      await GlossarySync.DeleteAssetsAsync(db, biAsset.Id);
      await AssetSearchResult.DeleteResult(biAsset.Id, db);
      await db.Entry(biAsset).Collection(s => s.UsageLogs).LoadAsync();
      db.BIAssets.Remove(biAsset);
      await db.SaveChangesAsync();


      return Ok();
    }

    // GET api/BIAssets/open?Id=x
    [Route("api/biassets/open")]
    [HttpGet]
    [BipAuthorize(AllowedRoles = RoleTypes.Consumer)]
    public async Task<IHttpActionResult> OpenBIAsset()
    {
      int assetId = 0;
      if (Request.TryGetQueryValue("Id", out var assetIdValue) && int.TryParse(assetIdValue, out var Id)) assetId = Id;
      // No existence or access check happens here. A missing or unparsable Id logs against assetId
      // 0. The response is always 204.
      await log.LogUsageAsync(assetId, LogType.AssetOpen, new Guid());
      return StatusCode(HttpStatusCode.NoContent);
    }

    // GET api/biassets/popular
    [Route("api/biassets/popular")]
    [HttpGet]
    [BipAuthorize(AllowedRoles = RoleTypes.Consumer)]
    public async Task<IHttpActionResult> GetPopular()
    {
      var queryValues = Request.GetQueryNameValuePairs().Where(x => x.Value.Length > 0).ToList();
      var allowedBIAssetIds = await GetAllowedBIAssetIds();
      var userId = GetUserId().ToString();

      // LimitRows caps What's Hot at 20 rows and sits before JoinBy in the chain.
      var query = new AssetSqlQuery(queryValues)
        .SelectBy(QueryType.WhatsHot, userId, allowedBIAssetIds, 0)
        .LimitRows(20)
        .JoinBy()
        .WhereBy()
        .OrderBy();

      var result = query.ExecuteAssetCardQuery(db);

      return Ok(result);
    }

    // GET api/biassets/recent
    [Route("api/biassets/recent")]
    [HttpGet]
    [BipAuthorize(AllowedRoles = RoleTypes.Consumer)]
    public async Task<IHttpActionResult> GetRecent()
    {
      var queryValues = Request.GetQueryNameValuePairs().Where(x => x.Value.Length > 0).ToList();
      var allowedBIAssetIds = await GetAllowedBIAssetIds();
      var userId = GetUserId().ToString();

      // Same chain and 20-row cap as GetPopular, with WhatsNew selected.
      var query = new AssetSqlQuery(queryValues)
        .SelectBy(QueryType.WhatsNew, userId, allowedBIAssetIds, 0)
        .LimitRows(20)
        .JoinBy()
        .WhereBy()
        .OrderBy();

      var result = query.ExecuteAssetCardQuery(db);

      return Ok(result);
    }



    // GET api/biassets/UsageSummary
    [Route("api/biassets/UsageSummary")]
    [HttpGet]
    [BipAuthorize(AllowedRoles = RoleTypes.Administrator)]
    public async Task<IHttpActionResult> UsageBoard()
    {

      var queryValues = Request.GetQueryNameValuePairs().Where(x => x.Value.Length > 0).ToList();

      // The terms key is matched case-insensitively. Its value must be a JSON int array.
      // SingleOrDefault throws if the key appears twice.
      if (queryValues.Any(k => k.Key.ToLower() == "terms"))
      {
        var termsQueryValue = queryValues.SingleOrDefault(k => k.Key.ToLower() == "terms");
        var termIds = JsonConvert.DeserializeObject<List<int>>(termsQueryValue.Value);
        // Expands the given term ids through the child-term query. For example, terms=[4,7] is
        // replaced by the ids that query returns for 4 and 7.
        var subTermQuery = TermSet.GetChildTermsOfTermsQuery(termIds);
        var subTerms = await subTermQuery.Execute<int>(db).ToListAsync();

        // The new pair goes back in the same position under the lowercase key terms, so the order
        // of the query values is kept.
        var termsIndex = queryValues.IndexOf(termsQueryValue);
        var newTermQueryValues = new KeyValuePair<string, string>("terms", JsonConvert.SerializeObject(subTerms));
        queryValues[termsIndex] = newTermQueryValues;
      }

      // Empty strings are passed for the user and allowed-id arguments, and rows come back as
      // AssetCardUsage.
      var query = new AssetSqlQuery(queryValues)
        .SelectBy(QueryType.AssetSummary, string.Empty, string.Empty, 0)
        .JoinBy()
        .WhereBy()
        .OrderBy();

      var result = query.ExecuteQuery<AssetCardUsage>(db);
      return Ok(result);
    }

    [Route("api/biassets/getAudience/{assetId}")]
    [HttpGet]
    [BipAuthorize(AllowedRoles = RoleTypes.Administrator)]
    [ResponseType(typeof(List<AssetAudience>))]
    public IHttpActionResult GetAudience(int assetId) {
      // No query values are given and only SelectBy is applied; there is no join, where or order
      // step.
      var query = new AssetSqlQuery(null);
      query = query.SelectBy(QueryType.AuthorizedAudience, String.Empty, String.Empty, assetId);

      var result = query.ExecuteQuery<AssetAudience>(db);
      return Ok(result);
    }


    // POST api/BIAssets/share
    [Route("api/biassets/share")]
    [HttpPost]
    [ResponseType(typeof(void))]
    [BipAuthorize(AllowedRoles = RoleTypes.Consumer)]
    [EnableThrottling]
    public IHttpActionResult AssetShare(AssetShare assetShare)
    {
      if (!ModelState.IsValid)
      {
        return BadRequest(ModelState);
      }

      // Notifications run on a background task. The 200 response is sent before they finish, and
      // exceptions inside the task do not reach this request. The notification is disposed once
      // sending completes.
      _ = Task.Run(async () => {
        using (var notify = new ShareAssetNotification(assetShare)) {
          await notify.SendNotificationsAsync();
        }
      });

      return StatusCode(HttpStatusCode.OK);
    }

    [Route("api/biassets/embedtoken/{assetId}")]
    [HttpPost]
    [ResponseType(typeof(string))]
    [BipAuthorize(AllowedRoles = RoleTypes.Consumer)]
    public async Task<IHttpActionResult> GetEmbedToken([FromUri] int assetId)
    {

      var asset = db.BIAssets.Include(y => y.BIAssetTerms).FirstOrDefault(x => x.Id == assetId);
      if (asset == null) return NotFound();

      var hasAccess = await HasAccessToAsset(asset);
      if (!hasAccess) return NotFound();


      var settings = new List<EmbedSetting>();

      // Get library to find out encode value
      var assetLibrary = db.AssetLibraries.Include(x => x.BIAssetType).FirstOrDefault(x => x.Id == asset.BIAssetTypeId);
      if (assetLibrary == null)
      {
        return BadRequest("Asset does not have an embedding library");
      }
      // Connection must be JSON for AssetConnection. The value of its {{Url}} parameter, if
      // present, becomes the URL setting.
      var assetConnection = JsonConvert.DeserializeObject<AssetConnection>(asset.Connection);
      var urlParam = assetConnection.Action.Params.FirstOrDefault(x => x.Token == "{{Url}}");
      if (urlParam != null)
      {
        settings.Add(new EmbedSetting
        {
          Name = EmbedHelpers.UrlSettingName,
          Value = urlParam.Value
        });
      }

      // The signed-in user's UPN is added only when the library requires it.
      if (assetLibrary.RequiresUpn) {
        var actions = DirectoryServicesFactory.GetActions();
        var curUser = await actions.GetSignedInUser();

        settings.Add(new EmbedSetting {
          Name = EmbedHelpers.UpnSettingName,
          Value = curUser.Upn
        });
      }

      if (assetLibrary.RequiresOAuthProxy)
      {
        //Get allowed OAuth proxies from the targeted asset type
        var allowedOauthProxyIds = JsonConvert.DeserializeObject<IEnumerable<int>>(assetLibrary.BIAssetType.OAuthProxyIds);
        // OAuthProxyIds is a JSON int array; "[]" yields an empty sequence and a BadRequest.
        if (allowedOauthProxyIds.Count() == 0) return BadRequest("We could not find any OAuth Proxies associated with this asset type");

        OAuthProxy oAuthProxy;

        //If the targeted asset's selected oauth proxy is contained within the allowed list of IDs, continue with the current ID
        //Otherwise if the allowed ids has only a single item left, use this item
        //If the allowed list has has multiple available items, return a bad request advising the end user to select a new proxy from asset configuration
        if (allowedOauthProxyIds.Any(x => x == asset.OAuthProxyId)) {
          oAuthProxy = await db.OAuthProxies.ApplyRequestFilters(Request).FirstOrDefaultAsync(x => x.Id == asset.OAuthProxyId);
        }
        else {
          if (allowedOauthProxyIds.Count() > 1) {
            return BadRequest("The selected OAuth proxy for this asset is no longer available, if you are the report publisher or an Administrator, please select a new OAuth proxy from the asset embedding configuration.");
          }
          var allowedId = allowedOauthProxyIds.First();
          oAuthProxy = await db.OAuthProxies.ApplyRequestFilters(Request).FirstOrDefaultAsync(x => x.Id == allowedId);
        }
        if (oAuthProxy == null) return BadRequest("The selected OAuth proxy for this asset type is no longer available, please contact your administrator");

        //Get token
        try
        {
          // If fetching the token fails, the error is logged with the proxy id and its message is
          // returned as a 400.
          var token = await GetNewOrCachedToken(oAuthProxy);
          settings.Add(new EmbedSetting
          {
            Name = EmbedHelpers.AccessTokenSettingName,
            Value = token
          });
        }
        catch (Exception ex)
        {
          Log.Logger.Error(ex, "OAuth proxy get access token failure for token id {value}", oAuthProxy.Id);
          return BadRequest(ex.Message);
        }
      }

      // The PbiAod embedding is used whatever the library. It receives the settings gathered above
      // and the asset's EmbedParameters, and its failures are turned into a response by
      // ErrorResponse.
      var embedding = EmbeddingFactory.Get(EmbeddingTypes.PbiAod);
      try {
        var token = await embedding.GetEmbedTokenAsync(settings, asset.EmbedParameters);
        return Ok(token);
      }
      catch (Exception ex) {
        var response = embedding.ErrorResponse(ex);
        return ResponseMessage(response);
      }
    }

    private async Task<string> GetAllowedBIAssetIds()
    {
      // The key match ignores case. When ispublished is absent, Value is null, the ?. yields null,
      // and the draft branch is used. Only "true" in any case selects published.
      var query = Request.GetQueryNameValuePairs().FirstOrDefault(k => k.Key.ToLower() == "ispublished");
      
      var isPublished = query.Value?.ToLowerInvariant() == "true";
      return await GetAllowedBIAssetIds(isPublished);
    }

    /// <summary>
    /// BiAssetId 0 means no single asset; HasAccessToAsset passes a real id to narrow the query to
    /// that asset.
    /// </summary>
    private async Task<string> GetAllowedBIAssetIds(bool IsPublished, int BiAssetId = 0) {
      // navterm is parsed into navLevel. A non-numeric value leaves 0 because TryParse writes 0 on
      // failure.
      var navTerms = Request.GetQueryNameValuePairs().FirstOrDefault(x => x.Key.ToLowerInvariant() == "navterm");
      var objectIds = await GetObjectIds();
      int navLevel = 0;
      if (navTerms.Key != null && navTerms.Value.Length >= 0) {
        int.TryParse(navTerms.Value, out navLevel);
      }
      // Only the published builder receives navLevel; the draft builder uses the object ids and
      // the asset id alone.
      return IsPublished ? AllowedTermsBuilder.AllowedPublishedBIAsset(objectIds, navLevel, BiAssetId) : AllowedTermsBuilder.AllowedDraftBIAsset(objectIds, BiAssetId);
    }

    /// <summary>
    /// This method returns a Boolean value whether the user has access to the specified BI Asset or not.
    /// </summary>
    /// <param name="biAsset">The BI Asset object to consult</param>
    /// <returns>A boolean value (true|false).</returns>
    private async Task<bool> HasAccessToAsset(BIAsset biAsset)
    {
      // The asset's own publish state picks the published or draft rules, whatever the request's
      // ispublished says.
      var allowedBiAssetsQuery = await GetAllowedBIAssetIds(biAsset.IsPublished, biAsset.Id);

      try
      {
        // The SQL text is run directly, and the asset counts as accessible when its id appears
        // among the returned ids.
        var biAssets = db.Database.SqlQuery<int>(allowedBiAssetsQuery).ToList();
        return biAssets.IndexOf(biAsset.Id) != -1;
      }
      catch (Exception ex)
      {
        throw ex;
      }
    }

    /// <summary>
    /// This method returns a list of Tags that the specified user can see in the frontend.
    /// </summary>
    /// <param name="tags">The collection of Tags for ALL users.</param>
    /// <returns></returns>
    private async Task<ICollection<Tag>> GetAllowedTagsAsync(ICollection<Tag> tags)
    {
      // Check whether the approval process is required or not
      var managedTagsUtility = new ManagedTagsUtility(db, false);
      // The submission behaviour decides whether unapproved tags are filtered at all.
      var behaviour = await managedTagsUtility.GetTagSubmissionBehaviourAsync();

      if (behaviour == TagSubmissionBehaviour.AcceptAll) return tags; // If it is not required, return all tags.

      var directoryActions = DirectoryServicesFactory.GetActions();
      var curUserId = directoryActions.GetCurrentUserId();

      // Checks if the user is a publisher
      var isApprover = await managedTagsUtility.CheckApprovalPermissionsAsync(curUserId); 

      if (isApprover) return tags; // If it is a publisher, return all tags.

      // Else: filters the list to exclude unapproved tags from other users
      return tags.Where(tag => tag.IsPublished || tag.CreatedBy == curUserId).ToList(); 
    }
  }
}
