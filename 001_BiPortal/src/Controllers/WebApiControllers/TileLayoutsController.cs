using System;

using Microsoft.Graph;
using System.Collections.Generic;

using System.Data;

using System.Data.Entity;

using System.Data.Entity.Infrastructure;

using System.Linq;

using System.Net;

using System.Net.Http;

using System.Threading.Tasks;

using System.Web.Http;

using System.Web.Http.Description;

using BiPortal.Classes.DirectoryServices;

using BiPortal.Classes.Utils;

using BiPortal.Models;

using BiPortal.Models.DTOs;

using BiPortal.Models.DTOs.Tiles;

using BiPortal.Models.Entities;

using BiPortal.Models.Enums;

using BiPortal.Models.Extensions;




using Newtonsoft.Json;

using Newtonsoft.Json.Linq;

namespace BiPortal.Controllers.WebApiControllers
{
    public class TileLayoutsController : BaseController
    {
        // GET: api/TileLayouts
        [HttpGet]
        [Route("api/TileLayouts")]
        [BipAuthorize(AllowedRoles = RoleTypes.Consumer)]
        public async Task<IHttpActionResult> Get()
        {
            IQueryable<TileLayout> layoutQuery = db.TileLayouts.OrderBy(x => x.DisplayOrder);

            //Try to pull a source-system value from querystring

            if (Request.TryGetQueryValue("sourcesystem", out var sourceSystem) &&
                int.TryParse(sourceSystem, out var sourceSystemId))
                layoutQuery = layoutQuery.Where(layout => layout.SourceSystemId == sourceSystemId);

            //Then filter based on delegation/admin status
            var layouts = await layoutQuery.ToListAsync();

            if (IsAdmin()) return Ok(layouts);

            // Retrieves a list of guids associates with the signed in user
            var objectIds = await GetObjectGuids();
            //Modify the original query to find all tile layouts where the user is either an audience or they have delegation for that tile

            layouts = layouts.Where(x => (x.Audiences == "[]" ? true : JsonConvert.DeserializeObject<List<Guid>>(x.Audiences).Count(a => objectIds.Contains(a)) > 0) ||
                JsonConvert.DeserializeObject<List<Guid>>(x.Delegation).Count(a => objectIds.Contains(a)) > 0
                                ).OrderBy(c => c.DisplayOrder)
                                .ToList();

            return Ok(layouts);
        }

        // GET: api/TileLayouts/pins
        [HttpGet]
        [Route("api/TileLayouts/pins")]
        [BipAuthorize(AllowedRoles = RoleTypes.Consumer)]
        public async Task<IHttpActionResult> GetPins()
        {
            var layouts = db.TileLayouts.OrderBy(x => x.DisplayOrder).ToList();

            if (IsAdmin()) return Ok(layouts);

            // Retrieves a list of guids associates with the signed in user
            var objectIds = await GetObjectGuids();
            //Find all tile layouts where the user has delegation for that tile

            var filteredLayouts = layouts.Where(x => JsonConvert.DeserializeObject<List<Guid>>(x.Delegation).Count(a => objectIds.Contains(a)) > 0);

            return Ok(filteredLayouts.OrderBy(c => c.DisplayOrder));
        }

        // GET: api/TileLayouts/GetTilesDelegation/5
        [HttpGet]
        [Route("api/TileLayouts/GetTilesDelegation/{id}")]
        [BipAuthorize(AllowedRoles = RoleTypes.Consumer)]
        public async Task<IHttpActionResult> GetTileDelegation(int id)
        {
            // Getting the tileLayout from the tileLayoutId
            var tileLayout = await db.TileLayouts.FindAsync(id);
            if (tileLayout == null)
            {
                return NotFound();
            }

            // Retrieves a list of guids associates with the signed in user
            var objectIds = await GetObjectGuids();
            //Modify the original query to find the specific tile layout where the user has delegation
            var tileDelegation = JsonConvert.DeserializeObject<List<Guid>>(tileLayout.Delegation).Count(a => objectIds.Contains(a)) > 0;

            if (tileDelegation) return Ok(true);
            return Ok(false);
        }

        // GET: api/TileLayouts/GetCheckIsDelegation
        [HttpGet]
        [Route("api/TileLayouts/GetCheckIsDelegation")]
        [BipAuthorize(AllowedRoles = RoleTypes.Consumer)]
        public async Task<IHttpActionResult> GetCheckIsDelegation()
        {
            if (IsAdmin()) return Ok(true);

            var layouts = db.TileLayouts.OrderBy(x => x.DisplayOrder).ToList();

            // Retrieves a list of guids associates with the signed in user
            var objectIds = await GetObjectGuids();
            //Find all tile layouts where the user has delegation for that tile

            var filteredLayouts = layouts.Where(x => JsonConvert.DeserializeObject<List<Guid>>(x.Delegation).Count(a => objectIds.Contains(a)) > 0);

            if (filteredLayouts.Count() == 0) return Ok(false);

            return Ok(true);
        }

        // PUT: api/TileLayouts/order
        [HttpPut]
        [Route("api/TileLayouts/order")]
        [ResponseType(typeof(void))]
        [BipAuthorize(AllowedRoles = RoleTypes.Administrator)]
        public async Task<IHttpActionResult> OrderLayouts(List<ItemOrder> layoutOrders)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            foreach (var layoutOrder in layoutOrders)
            {
                var layout = db.TileLayouts.FirstOrDefault(x => x.Id == layoutOrder.Id);
                if (layout != null)
                {
                    layout.DisplayOrder = layoutOrder.Order;
                }
            }

            await db.SaveChangesAsync();

            return StatusCode(HttpStatusCode.NoContent);
        }

        // PUT: api/TileLayouts/5
        [HttpPut]
        [Route("api/TileLayouts/{id}")]
        [BipAuthorize(AllowedRoles = RoleTypes.Consumer)]
        [ResponseType(typeof(void))]
        public async Task<IHttpActionResult> PutTileLayout(int id, UpdatedTileLayout updatedTileLayout)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            if (id != updatedTileLayout.Id)
            {
                return BadRequest();
            }

            var existing = await db.TileLayouts.FirstOrDefaultAsync(x => x.Id == updatedTileLayout.Id && x.SourceSystemId == 1);

            // Directly return 404 here, as users may hit this endpoint with a tileLayoutId that exists in the non-local environment, 
            // which we have to deal with by allowing an update to take place rather than the tileLayout is no longer exist in local result in Bad request error.
            if (existing == null) return NotFound();

            if (IsAdmin())
            {
                existing.Name = updatedTileLayout.Name;
                existing.Audiences = updatedTileLayout.Audiences;
                existing.Delegation = updatedTileLayout.Delegation;
            }
            else
            {
                // Retrieves a list of guids associates with the signed in user
                var objectIds = await GetObjectGuids();
                if (JsonConvert.DeserializeObject<List<Guid>>(existing.Delegation).Count(a => objectIds.Contains(a)) == 0)
                    return StatusCode(HttpStatusCode.Forbidden);
            }
            existing.Data = updatedTileLayout.Data;

            await db.SaveChangesAsync();

            return StatusCode(HttpStatusCode.NoContent);
        }

        // POST: api/TileLayouts
        [HttpPost]
        [Route("api/TileLayouts")]
        [ResponseType(typeof(TileLayout))]
        [BipAuthorize(AllowedRoles = RoleTypes.Administrator)]
        public async Task<IHttpActionResult> PostTileLayout(TileLayout tileLayout)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // Check if Javascript is allowed, and if so check for any dangerous incoming JS; if so reject the post
            var isJavascriptAllowed = await IsTileJavascriptAllowed();
            if (!isJavascriptAllowed)
            {
                // Check each tile for JS, reject if dangerous scripts present
                foreach (var tile in tileLayout.Tiles)
                {
                    if (TileHelpers.TileHasDangerousJavascript(tile))
                        return BadRequest("Tile layout contains unsafe javascript that was not caught and removed; please recheck tile settings.");
                }
            }

            tileLayout.Name ??= "";

            // Set source to local
            tileLayout.SourceSystemId = 1;

            db.TileLayouts.Add(tileLayout);
            await db.SaveChangesAsync();

            return Ok(tileLayout);
        }

        // DELETE: api/TileLayouts/5
        [HttpDelete]
        [Route("api/TileLayouts/{id}")]
        [ResponseType(typeof(void))]
        [BipAuthorize(AllowedRoles = RoleTypes.Administrator)]
        public async Task<IHttpActionResult> DeleteTileLayout(int id)
        {
            var tileLayout = await db.TileLayouts.FindAsync(id);
            if (tileLayout == null)
            {
                return NotFound();
            }

            db.TileLayouts.Remove(tileLayout);
            await db.SaveChangesAsync();

            return Ok();
        }

        [HttpPost]
        [Route("api/TileLayouts/pinnedAsset")]
        [BipAuthorize(AllowedRoles = RoleTypes.Consumer)]
        [ResponseType(typeof(void))]
        public async Task PinnedAssetEventLog(Tile data)
        {
            // Only list we know of that works for tiles in general, an observer would not always be specific to an interaction
            var tileData = data.TileFaces.Select(x => x.Html).ToList();
            var tileUrl = (JObject.Parse(tileData[0])["url"]).ToString();

            // Check if tile is for a BIAsset
            var biAsset = await db.BIAssets.FirstOrDefaultAsync(x => x.Connection.Contains(tileUrl));
            if (biAsset != null)
            {
                await log.LogUsageAsync(biAsset.Id, LogType.PinnedAssetUsage, Guid.Empty);
            }
        }

        [HttpPost]
        [Route("api/TileLayouts/tileLayoutEventLog/{tileLayoutId:int}")]
        [BipAuthorize(AllowedRoles = RoleTypes.Consumer)]
        public async Task TileLayoutEventLog(int tileLayoutId)
        {
            IDirectoryActions directoryActions = DirectoryServicesFactory.GetActions();

            var user = directoryActions.GetCurrentUserId();

            // Save tile layout usage
            var ul = new UsageLog
            {
                Type = LogType.TileLayoutUsage,
                Logged = DateTimeOffset.Now,
                User = user,
                AssociatedId = tileLayoutId,
            };

            db.UsageLogs.Add(ul);
            await db.SaveChangesAsync();
        }

        private bool TileLayoutExists(int id)
        {
            return db.TileLayouts.Count(e => e.Id == id) > 0;
        }

        private async Task<bool> IsTileJavascriptAllowed()
        {
            var setting = await db.SystemInstance.FirstOrDefaultAsync(x => x.Name == "AllowTileJavascript");
            if (setting == null) return true;

            return setting.Value?.ToLower() == "true";
        }
    }
}
