/*
 * Records errors reported by the browser. It stamps each entry with the server's current UTC time
 * and the current directory user, then writes it to the Serilog logger at Error level. Nothing is
 * stored by this controller, and it answers with an empty 200.
 */
using BiPortal.Classes.DirectoryServices;
using BiPortal.Classes.Utils;
using BiPortal.Models.DTOs;
using BiPortal.Models.Entities;
using BiPortal.Models.Enums;
using System;
using System.Data.Entity;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Description;
using Serilog;

namespace BiPortal.Controllers.WebApiControllers
{
    public class ErrorLogController : BaseController
    {
        // POST: api/errorlog/add
        [HttpPost]
        [Route("api/errorlog/add")]
        [ResponseType(typeof(int))]
        [BipAuthorize(AllowedRoles = RoleTypes.Consumer)]
        public IHttpActionResult AddError(ErrorLog errorLog)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            var actions = DirectoryServicesFactory.GetActions();
            var user = actions.GetCurrentUserId();
            // These overwrite any LogTime or User the client sent, so both always reflect the
            // server.
            errorLog.LogTime = DateTime.UtcNow;
            errorLog.User = user;

            // The error log object is destructured into the event's ErrorLog property.
            Log.Logger.Error("Client side error {@ErrorLog}", errorLog);
            return Ok();
        }
    }
}
