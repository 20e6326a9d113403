/*
 * Serves GET api/bridge/Audiences under the Bridge API scope, returning every AppRoleAudience row
 * as one unpaged list from a short-lived context of its own.
 */
using BiPortal.Classes.Utils;
using BiPortal.Models;
using BiPortal.Models.Entities;
using BiPortal.Models.Enums;
using System.Collections.Generic;
using System.Data.Entity;
using System.Threading.Tasks;
using System.Web.Http;

namespace BiPortal.Controllers.BridgeControllers
{
    [RoutePrefix("api/bridge")]
    [BipApiAuthKey(AllowedApiScopes = ApiScope.Bridge)]
    public class AudiencesController : BaseBridgeController
    {
        [Route("Audiences")]
        [HttpGet]
        public async Task<IHttpActionResult> GetAudiencesAsync()
        {
            IList<AppRoleAudience> appRoleAudiences;

            using (BiPortalDbContext context = new BiPortalDbContext())
            {
                // Lazy loading is off so serializing after the context is disposed never tries to
                // load navigation properties.
                context.Configuration.LazyLoadingEnabled = false;
                appRoleAudiences = await context.AppRoleAudiences.ToListAsync();
            }

            return Ok(appRoleAudiences);
        }
    }
}
