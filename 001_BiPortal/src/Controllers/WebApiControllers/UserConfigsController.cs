/*
 * Reads and updates the signed-in user's own configuration. Reading creates and saves a default
 * row on first access, so callers always get a config back. Updates are accepted only for the
 * caller's own Guid, and only the layout, announcement and EULA flags are copied onto an existing
 * row.
 */
using BiPortal.Classes.DirectoryServices;
using BiPortal.Classes.Utils;
using BiPortal.Models.Entities;
using BiPortal.Models.Enums;
using BiPortal.Models.Extensions;
using System;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;

namespace BiPortal.Controllers.WebApiControllers
{
    [RoutePrefix("api/UserConfigs")]
    [BipAuthorize(AllowedRoles = RoleTypes.Consumer)]
    public class UserConfigsController : BaseController
    {
        [HttpGet]
        [ResponseType(typeof(UserConfig))]
        public async Task<IHttpActionResult> GetUserConfig() 
        {
            Guid id = GetUserId();
            // FindAsync looks the row up by its entity key, using the caller's id.
            UserConfig userConfig = await db.UserConfigs.FindAsync(id);
            if (userConfig == null)
            {
                userConfig = new UserConfig();
                userConfig.UserGuid = id;
                db.UserConfigs.Add(userConfig);
                await db.SaveChangesAsync();
            }
            return Ok(userConfig);
        }

        [HttpPut]
        [ResponseType(typeof(void))]
        public async Task<IHttpActionResult> PutUserConfig(UserConfig userConfig)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            Guid id = GetUserId();

            // A body addressed to another user's Guid is rejected with 400 before any database
            // read.
            if (userConfig.UserGuid != id) return BadRequest();

            UserConfig dbUserConfig = await db.UserConfigs.FirstOrDefaultAsync(x => x.UserGuid == userConfig.UserGuid);

            if (dbUserConfig == null)
            {
                // When no row is stored yet, the posted object is inserted exactly as sent.
                db.UserConfigs.Add(userConfig);
            }
            else
            {
                //Add eula log if it's switching to off, ignores if it's switching to on. Don't want to bloat the log
                //and the log becomes more confusing with crazy amounts of "on" entries which aren't errors at all.
                if (!userConfig.ShowEula && dbUserConfig.ShowEula)
                {
                    // The log entry carries the caller's id and the local server time but no
                    // associated id.
                    var ul = new UsageLog { Type = LogType.EulaAcceptance, Logged = DateTime.Now, User = GetUserId() };
                    db.UsageLogs.Add(ul);
                }

                dbUserConfig.LayoutId = userConfig.LayoutId;
                dbUserConfig.ShowVersionAnnouncement = userConfig.ShowVersionAnnouncement;
                dbUserConfig.ShowEula = userConfig.ShowEula;
                
            }

            try
            {
                await db.SaveChangesAsync();
            }
            catch (DbUpdateConcurrencyException)
            {
                // A concurrency failure is reported as 404 when the row has since disappeared; any
                // other conflict is rethrown.
                if (!UserConfigExists(userConfig.UserGuid))
                {
                    return NotFound();
                }
                else
                {
                    throw;
                }
            }

            // Success returns 204 with no body.
            return StatusCode(HttpStatusCode.NoContent);
        }
        
        private bool UserConfigExists(Guid id)
        {
            return db.UserConfigs.Count(e => e.UserGuid == id) > 0;
        }
    }
}
