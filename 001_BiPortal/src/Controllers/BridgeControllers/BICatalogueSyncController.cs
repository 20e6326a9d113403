/*
 * Exposes one paged GET endpoint per catalogue entity set under api/bridge. Each endpoint orders
 * rows by Id and passes the query, along with the PageNumber query value, to the base class's
 * CreatePayloadAsync. Term, asset, draft-area and asset-type queries eagerly load related
 * collections so these appear in the payload. Tags are limited to published ones, and stored files
 * to those matching the branding filter. The remaining routes are one-line wrappers over
 * CreateStandardSourcedRecordResponse, which pages any ISourcedRecord set by Id. All queries run
 * on the controller's shared dbContext.
 */
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Http;
using BiPortal.Classes.Utils;
using BiPortal.Models;
using BiPortal.Models.Entities;
using BiPortal.Models.Enums;

namespace BiPortal.Controllers.BridgeControllers
{
    [RoutePrefix("api/bridge")]
    [BipApiAuthKey(AllowedApiScopes = ApiScope.Bridge)]
    public class BICatalogueSyncController : BaseBridgeController
    {
        [Route("Term")]
        [HttpGet]
        public async Task<IHttpActionResult> GetTermsPayloadAsync()
        {
            // Ordering by Id is needed because LINQ to Entities accepts Skip and Take only on an
            // ordered query, and a fixed order keeps page boundaries stable between calls.
            var payload = await CreatePayloadAsync(
                dbContext.Terms.Include(t => t.TermAudiences).OrderBy(t => t.Id),
                PageNumber);

            return Ok(payload);
        }

        [Route("BIAsset")]
        [HttpGet]
        public async Task<IHttpActionResult> GetBIAssetPayloadAsync()
        {
            var payload = await CreatePayloadAsync(
                dbContext.BIAssets.Include(ent => ent.BIAssetTerms).Include(ent => ent.BIAssetTags).OrderBy(ent => ent.Id),
                PageNumber);

            foreach (var item in payload.Results)
            {
                // Each linked term is replaced by a new Term that carries only these scalar
                // fields, so the serializer does not follow the loaded term's navigation
                // properties; any property not listed here goes out with its default value.
                item.BIAssetTerms = item.BIAssetTerms.Select(assetTerm => new Term
                {
                    Id = assetTerm.Id,
                    DisplayName = assetTerm.DisplayName,
                    Order = assetTerm.Order,
                    ParentId = assetTerm.ParentId,
                    SourceSystemId = assetTerm.SourceSystemId,
                    SourceItemId = assetTerm.SourceItemId,
                    TermSetId = assetTerm.TermSetId
                }).ToList();

                // The tag collection is checked for null before being projected the same way; a
                // null collection stays null in the output.
                if (item.BIAssetTags != null)
                    item.BIAssetTags = item.BIAssetTags.Select(assetTag => new Tag
                    {
                        Id = assetTag.Id,
                        Value = assetTag.Value,
                        IsNotified = assetTag.IsNotified,
                        IsPublished = assetTag.IsPublished,
                        ApprovedBy = assetTag.ApprovedBy,
                        CreatedBy = assetTag.CreatedBy
                    }).ToList();
            }

            return Ok(payload);
        }

        [Route("DraftArea")]
        [HttpGet]
        public async Task<IHttpActionResult> GetDraftAreaPayloadAsync()
        {
            var payload = await CreatePayloadAsync(
                dbContext.DraftAreas.Include(draftArea => draftArea.DraftAreaAudiences).OrderBy(draftArea => draftArea.Id),
                PageNumber);

            return Ok(payload);
        }

        [Route("Tag")]
        [HttpGet]
        public async Task<IHttpActionResult> GetTagPayloadAsync()
        {
            // Only published tags are sent, and because the filter runs before paging, page
            // numbers count published tags only.
            var payload = await CreatePayloadAsync(
                dbContext.Tags.Where(tag => tag.IsPublished).OrderBy(tag => tag.Id),
                PageNumber);

            return Ok(payload);
        }

        [Route("BIAssetType")]
        [HttpGet]
        public async Task<IHttpActionResult> GetBIAssetTypePayloadAsync()
        {
            var payload = await CreatePayloadAsync(
                dbContext.BIAssetTypes.Include(ent => ent.AssetLibrary).OrderBy(ent => ent.Id),
                PageNumber);

            return Ok(payload);
        }
        
        [Route("StoredFile")]
        [HttpGet]
        public async Task<IHttpActionResult> GetStoredFilesPayloadAsync()
        {
            // Files are filtered by the expression from BrandingUtility before ordering and
            // paging, so only the files it selects count toward pages.
            var payload = await CreatePayloadAsync(
                dbContext.Files.Where(BrandingUtility.GetIsBrandingExpression()).OrderBy(file => file.Id),
                PageNumber);

            return Ok(payload);
        }

        /// <summary>
        /// These sets need no includes or filtering, so the generic helper pages them by Id
        /// directly.
        /// </summary>
        [Route("TermSet")]
        [HttpGet]
        public Task<IHttpActionResult> GetTermSetPayloadAsync() => CreateStandardSourcedRecordResponse<TermSet>();

        [Route("TileLayout")]
        [HttpGet]
        public Task<IHttpActionResult> GetTileLayoutPayloadAsync() => CreateStandardSourcedRecordResponse<TileLayout>();

        [Route("TileFace")]
        [HttpGet]
        public Task<IHttpActionResult> GetTileFacePayloadAsync() => CreateStandardSourcedRecordResponse<TileFace>();

        [Route("Tile")]
        [HttpGet]
        public Task<IHttpActionResult> GetTilePayloadAsync() => CreateStandardSourcedRecordResponse<Tile>();

        [Route("ResourceFile")]
        [HttpGet]
        public Task<IHttpActionResult> GetResourceFilesAsync() => CreateStandardSourcedRecordResponse<ResourceFile>();

        [Route("OAuthProxy")]
        [HttpGet]
        public Task<IHttpActionResult> GetOAuthProxyAsync() => CreateStandardSourcedRecordResponse<OAuthProxy>();

        [Route("HttpCall")]
        [HttpGet]
        public Task<IHttpActionResult> GetHttpCallAsync() => CreateStandardSourcedRecordResponse<HttpCall>();
    }
}
