/*
 * Tells a consumer which of the given user ids currently have a row in Connections, returning each
 * matching Guid once.
 */
using BiPortal.Classes.Utils;
using BiPortal.Models.DTOs;
using BiPortal.Models.Entities;
using BiPortal.Models.Enums;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Linq;
using System.Web.Http;
using System.Web.Http.Description;

namespace BiPortal.Controllers.WebApiControllers
{
    public class ConnectionController : BaseController
    {

        // POST: api/activeConnection
        [HttpPost]
        [Route("api/activeConnection")]
        [BipAuthorize(AllowedRoles = RoleTypes.Consumer)]
        public IHttpActionResult GetConnection(List<string> userids)
        {
            // Ids arrive as strings and are compared with each UserGuid's text form inside the
            // query. Distinct runs after loading, so a user with several connections appears only
            // once.
            IEnumerable<Guid> connectedUserIds = db.Connections.Where(x=>userids.Contains(x.UserGuid.ToString())).Select(a => a.UserGuid).ToList().Distinct();
            if (connectedUserIds == null)
            {
                return NotFound();
            }
            
            return Ok(connectedUserIds);
        }
    }
}
