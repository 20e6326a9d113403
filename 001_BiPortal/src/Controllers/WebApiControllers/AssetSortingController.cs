/*
 * Returns, for consumers, the SystemInstance rows whose Name appears in SystemInstanceKeys.Keys.
 */
using System;
using System.Data.Entity;
using System.Linq;
using System.Web.Http;
using System.Web.Http.Description;
using BiPortal.Classes.DirectoryServices;
using BiPortal.Classes.Utils;
using BiPortal.Models.DTOs;
using BiPortal.Models.Entities;
using BiPortal.Models.Enums;

namespace BiPortal.Controllers.WebApiControllers
{
    public class AssetSortingController : BaseController
    {
        [HttpGet]
        [Route("api/Settings/GetViewSettings")]
        [ResponseType(typeof(IQueryable<SystemInstance>))]
        [BipAuthorize(AllowedRoles = RoleTypes.Consumer)]
        public IHttpActionResult GetViewSettings()
        {
            // The Contains filter runs inside the query. The query is not loaded here; it is
            // enumerated when the response is written.
            var viewSettings = db.SystemInstance
                .Where(x => SystemInstanceKeys.Keys.Contains(x.Name));

            return Ok(viewSettings);
        }
    }
}
