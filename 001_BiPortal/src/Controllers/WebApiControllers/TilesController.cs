/*
 * Web API endpoints for the tiles on a tile layout: listing, adding, deleting, logging clicks and
 * issuing embed tokens. Admins can view any layout. Others can view a layout when they are in its
 * audience or delegation list, or when the audience list is empty. Editing needs admin rights or
 * delegation. The user's directory object Guids are compared against JSON lists of Guids stored on
 * the layout. Embed tokens are built from settings gathered from the tile's first face, its asset
 * library and an optional OAuth proxy.
 */
using BiPortal.Classes.DirectoryServices;
using BiPortal.Classes.EmbedApi;
using BiPortal.Classes.Utils;
using BiPortal.Models.DTOs.Assets;
using BiPortal.Models.Entities;
using BiPortal.Models.Enums;
using BiPortal.Models.Extensions;
using IdentityModel.Client;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Http.Description;

namespace BiPortal.Controllers.WebApiControllers
{
    [BipAuthorize(AllowedRoles = RoleTypes.Consumer)]
    public class TilesController : BaseController
    {
        [HttpGet]
        [Route("api/tiles/{TileLayoutId}")]
        [BipAuthorize(AllowedRoles = RoleTypes.Consumer)]
        public async Task<IHttpActionResult> GetTiles(int TileLayoutId)
        {
            // Tiles and their faces are loaded in the same query, so the response carries them
            // without further lookups.
            var layout = await db.TileLayouts.Include(x => x.Tiles.Select(y => y.TileFaces)).FirstOrDefaultAsync(x => x.Id == TileLayoutId);
            if (layout == null) return NotFound();
            bool canViewLayout = await CanViewLayout(layout);
            if (!canViewLayout) return StatusCode(HttpStatusCode.Forbidden);
            var orderedTiles = layout.Tiles.OrderBy(x => x.Column).ThenBy(x => x.Row);
            
            return Ok(layout.Tiles);
        }

        [HttpPost]
        [RequireStandardNode]
        [Route("api/tiles")]
        [ResponseType(typeof(Tile))]
        public async Task<IHttpActionResult> PostTile(Tile tile)
        {
            int layoutId = tile.TileLayoutId;
            var existingTileLayout = db.TileLayouts.FirstOrDefault(x => x.Id == layoutId);
            if (existingTileLayout == null) return NotFound();
            // Edit rights come from the parent layout's delegation list, not from the tile itself.
            bool canEdit = await CanEditTile(existingTileLayout.Delegation);
            if (!canEdit) return StatusCode(HttpStatusCode.Forbidden);
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // Links are always sanitized, while content is sanitized only when the system setting
            // does not allow tile script.
            TileSanitizer.SanitizeTileLinks(tile);
            bool jsAllowed = await IsTileJavascriptAllowed();
            if (!jsAllowed)
            {
                TileSanitizer.SanitizeTileContent(tile);
            }

            db.Tiles.Add(tile);
            await db.SaveChangesAsync();

            return Ok(tile);
        }

        [HttpDelete]
        [Route("api/tiles/{id}")]
        [ResponseType(typeof(Tile))]
        public async Task<IHttpActionResult> DeleteTile(int id)
        {
            var existingTile = db.Tiles.FirstOrDefault(x => x.Id == id);
            if (existingTile == null) return NotFound();
            // Permission is checked against the layout the stored tile belongs to, so a caller
            // cannot delete tiles from layouts they are not delegated on.
            var existingTileLayout = db.TileLayouts.FirstOrDefault(x => x.Id == existingTile.TileLayoutId);
            if (existingTileLayout == null) return NotFound();
            bool canEdit = await CanEditTile(existingTileLayout.Delegation);
            if (!canEdit) return StatusCode(HttpStatusCode.Forbidden);
            Tile tile = await db.Tiles.FindAsync(id);
            if (tile == null)
            {
                return NotFound();
            }

            db.Tiles.Remove(tile);
            await db.SaveChangesAsync();

            return Ok(tile);
        }

        [HttpPost]
        [Route("api/tiles/tileEventLog/{tileId:int}")]
        [BipAuthorize(AllowedRoles = RoleTypes.Consumer)]
        public async Task TileEventLog(int tileId)
        {
            var directoryActions = DirectoryServicesFactory.GetActions();

            Guid user = directoryActions.GetCurrentUserId();

            // Records a click by the current user; AssociatedId holds the tile id, and the time is
            // local server time.
            var ul = new UsageLog { Type = LogType.TileClickUsage, Logged = DateTime.Now, User = user, AssociatedId = tileId };
            db.UsageLogs.Add(ul);

            await db.SaveChangesAsync();
        }

        [HttpPost]
        [Route("api/tiles/embedtoken/{tileId}")]
        [ResponseType(typeof(string))]
        [BipAuthorize(AllowedRoles = RoleTypes.Consumer)]
        public async Task<IHttpActionResult> GetEmbedToken([FromUri]int tileId)
        {
            var tile = await db.Tiles.Include(x => x.TileLayout).Include(y => y.TileFaces).FirstOrDefaultAsync(x => x.Id == tileId);
            if (tile == null) return NotFound();
            bool canViewLayout = await CanViewLayout(tile.TileLayout);
            if (!canViewLayout) return StatusCode(HttpStatusCode.Forbidden);

            List<EmbedSetting> settings = new List<EmbedSetting>();

            // Face 0 holds the asset description as JSON in its Html field: the URL, the asset
            // type id, the chosen OAuth proxy id and the embed parameters.
            var tileFace = tile.TileFaces.FirstOrDefault(x => x.FaceId == 0);
            var assetTileFace = JsonConvert.DeserializeObject<AssetTileFace>(tileFace.Html);
            // The library is the one whose Id equals the face's AssetTypeId; without it the tile
            // cannot be embedded.
            var assetLibrary = db.AssetLibraries.Include(x => x.BIAssetType).FirstOrDefault(x => x.Id == assetTileFace.AssetTypeId);
            if (assetLibrary == null) return BadRequest("Asset does not have an embedding library");
            settings.Add(new EmbedSetting() { Name = EmbedHelpers.UrlSettingName, Value = assetTileFace.Url });
            // The signed-in user's UPN is added only for libraries that require it.
            if (assetLibrary.RequiresUpn)
            {
                var actions = DirectoryServicesFactory.GetActions();
                var curUser = await actions.GetSignedInUser();
                settings.Add(new EmbedSetting() { Name = EmbedHelpers.UpnSettingName, Value = curUser.Upn });
            }

            if (assetLibrary.RequiresOAuthProxy)
            {
                // The asset type stores its permitted proxy ids as a JSON array of integers.
                var allowedOauthProxyIds = JsonConvert.DeserializeObject<IEnumerable<int>>(assetLibrary.BIAssetType.OAuthProxyIds);
                if (allowedOauthProxyIds.Count()==0)
                    return BadRequest("We could not find any OAuth Proxies associated with this asset type");
                OAuthProxy oAuthProxy;
                // The face's own proxy is used when it is permitted. Otherwise the caller is asked
                // to pick a new one if several are permitted, and the code falls back to the
                // single permitted proxy if there is exactly one. For example, permitted [3, 7]
                // with face proxy 5 returns 400, while permitted [4] with face proxy 5 uses proxy
                // 4.
                if (allowedOauthProxyIds.Any(x=>x==assetTileFace.OAuthProxyId))
                {
                    oAuthProxy = await db.OAuthProxies.ApplyRequestFilters(Request).FirstOrDefaultAsync(x => x.Id == assetTileFace.OAuthProxyId);
                }
                else if (allowedOauthProxyIds.Count() > 1)
                {
                    return BadRequest(
                        "The selected OAuth proxy for this asset is no longer available, if you are the report publisher or an Administrator, please select a new OAuth proxy from the asset embedding configuration.");
                }
                else
                {
                    var allowedId = allowedOauthProxyIds.First();
                    oAuthProxy = await db.OAuthProxies.ApplyRequestFilters(Request).FirstOrDefaultAsync(x => x.Id == allowedId);
                }

                // Null here means no proxy with that id was found once the request filters were
                // applied.
                if (oAuthProxy == null)
                    return BadRequest("The selected OAuth proxy for this asset type is no longer available, please contact your administrator");

                // Token failures are logged with the proxy id, and their message is returned as a
                // 400.
                try
                {
                    var token = await GetNewOrCachedToken(oAuthProxy);
                    settings.Add(new EmbedSetting() { Name = EmbedHelpers.AccessTokenSettingName, Value = token });
                }
                catch (Exception e)
                {
                    Log.Error(e, "OAuth proxy get access token failure for token id {value}", oAuthProxy.Id);
                    return BadRequest(e.Message);
                }
            }

            
            // Every tile uses the same embedding implementation, keyed by EmbeddingTypes.PbiAod,
            // whatever its library.
            var embedding = EmbeddingFactory.Get(EmbeddingTypes.PbiAod);

            try
            {
                var token = await embedding.GetEmbedTokenAsync(settings, assetTileFace.EmbedParams);
                return Ok(token);
            }
            catch (Exception ex)
            {
                // Embedding errors are turned into an HTTP response by the embedding
                // implementation itself.
                var response = embedding.ErrorResponse(ex);
                return ResponseMessage(response); 
            }
        }

        private bool TileExists(int id)
        {
            return db.Tiles.Count(e => e.Id == id) > 0;
        }

        /// <summary>
        /// Admins can always edit; others need at least one of their directory object Guids in the
        /// layout's delegation JSON list.
        /// </summary>
        private async Task<bool> CanEditTile(string delegation)
        {
            if (IsAdmin()) return true;
            var objectIds = await GetObjectGuids();
            var hasAccess = JsonConvert.DeserializeObject<List<Guid>>(delegation).Count(a => objectIds.Contains(a)) > 0;
            return hasAccess;
        }
        private async Task<bool> CanViewLayout(TileLayout layout)
        {
            if (IsAdmin()) return true;
            var objectIds = await GetObjectGuids();
            // Access holds when the audience list is the empty JSON array "[]", when it shares a
            // Guid with the user, or when the delegation list does. Delegates can therefore view
            // layouts whose audience excludes them.
            bool hasAccess = !(layout.Audiences != "[]" && JsonConvert.DeserializeObject<List<Guid>>(layout.Audiences).Count(a => objectIds.Contains(a)) <= 0) ||
                JsonConvert.DeserializeObject<List<Guid>>(layout.Delegation).Count(a => objectIds.Contains(a)) > 0;
            return hasAccess;
        }

        private async Task<bool> IsTileJavascriptAllowed()
        {
            // Only a stored value equal to "true", ignoring case, enables script; a missing row or
            // a null value disables it.
            var setting = await db.SystemInstance.FirstOrDefaultAsync(x => x.Name == "AllowTileJavascript");
            if (setting == null) return false;
            return setting.Value?.ToLower() == "true";
        }
    }
}
