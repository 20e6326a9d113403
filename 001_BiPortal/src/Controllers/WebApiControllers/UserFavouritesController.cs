/*
 * Toggles whether the current user has marked an asset as a favourite: it reads the asset id and,
 * on control nodes, a source system from the query string, then adds a favourite row if none
 * exists or deletes the existing one, and answers true in both cases.
 */
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using BiPortal.Models.Entities;
using BiPortal.Models.Extensions;
using BiPortal.Classes;
using System;
using System.Linq;
using BiPortal.Classes.Utils;
using BiPortal.Models.Enums;
using BiPortal.Models;

namespace BiPortal.Controllers.WebApiControllers
{
    [BipAuthorize(AllowedRoles = RoleTypes.Consumer)]
    public class UserFavouritesController : BaseController
    {
        [HttpPut]
        [Route("api/UserFavourites/Update")]
        [ResponseType(typeof(void))]
        public async Task<IHttpActionResult> PutUserFavourites()
        {
            // A missing or non-numeric Id leaves 0, so the toggle applies to asset 0 rather than
            // failing.
            int BiAssetId = 0;

            string assetIdValue;
            int Id;
            if (Request.TryGetQueryValue("Id", out assetIdValue) && int.TryParse(assetIdValue, out Id))
            {
                BiAssetId = Id;
            }
            // Non-control nodes always use source system 1 and ignore any sourceSystem query
            // value.
            int sourceSystemId = 1;

            if (NodeConfiguration.IsControl)
            {
                string sourceSystemValue;
                int ssId;
                if (Request.TryGetQueryValue("sourceSystem", out sourceSystemValue) && int.TryParse(sourceSystemValue, out ssId))
                {
                    sourceSystemId = ssId;
                }
            }


            Classes.DirectoryServices.IDirectoryActions actions = Classes.DirectoryServices.DirectoryServicesFactory.GetActions();
            Guid curUserId = actions.GetCurrentUserId();
            // A favourite is identified by user, asset and source system together; no match yields
            // null.
            var favourite = db.UserFavourites.FirstOrDefault(x => x.User == curUserId && x.AssetId == BiAssetId && x.SourceSystemId == sourceSystemId);
            if (favourite == null)
            {
                favourite = new UserFavourites()
                {
                    AssetId = BiAssetId,
                    User = curUserId,
                    SourceSystemId = sourceSystemId
                };
                db.UserFavourites.Add(favourite);
                await db.SaveChangesAsync();
            }
            else
            {
                // Repeated PUTs with the same values alternate between adding and deleting the
                // row.
                db.UserFavourites.Remove(favourite);
                await db.SaveChangesAsync();
            }
            return Ok(true);
        }
    }
}
