/*
 * Administrator-only endpoints for listing, editing and resetting stored mail templates. The list
 * endpoint returns the templates ordered by name. The edit endpoint overwrites a template's
 * subject and body after model and cross-site-scripting checks. The reset endpoint restores a
 * template from the default of the same type. Both writes look the template up by id and answer
 * bad request when none matches.
 */
using System;
using System.Data.Entity;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using BiPortal.Classes.Notifications;
using BiPortal.Classes.Utils;
using BiPortal.Models.DTOs;
using BiPortal.Models.Entities;
using BiPortal.Models.Enums;
using System.Threading.Tasks;

namespace BiPortal.Controllers.WebApiControllers
{
    /// <summary>
    /// Controller class for mail template-related service endpoints
    /// </summary>
    [BipAuthorize(AllowedRoles = RoleTypes.Administrator)]
    public class TemplatesController : BaseController
    {
        /// <summary>
        /// HttpGet for mail templates
        /// </summary>
        [HttpGet]
        [Route("api/templates")]
        public IQueryable GetTemplates()
        {
            // The query is returned unexecuted, so it runs only when the response enumerates it.
            return this.db.MailTemplates.OrderBy(x => x.Name);
        }

        /// <summary>
        /// HttpPut for mail templates
        /// </summary>
        [HttpPut]
        [Route("api/templates")]
        public async Task<IHttpActionResult> PostTemplate(MailTemplatePutDto template)
        {
            if (!this.ModelState.IsValid)
            {
                return this.BadRequest(this.ModelState);
            }

            var xssResult = template.IsXssSafe();
            if (!xssResult.IsSafe)
                return BadRequest($"Template body contains potential cross-site scripting. {xssResult.Error}");

            // Get existing template from db
            var dbTemplate = await this.db.MailTemplates.FirstOrDefaultAsync(x => x.Id == template.Id);
            if (dbTemplate == null)
            {
                return this.BadRequest($"Could not find template with id {template.Id}");
            }

            dbTemplate.Body = template.Body;
            dbTemplate.Subject = template.Subject;
            // The flag records that the template now differs from its default; ResetTemplate sets
            // it back to false.
            dbTemplate.Customised = true;

            await this.db.SaveChangesAsync();

            return this.Ok();
        }

        /// <summary>
        /// HttpPut for mail templates
        /// </summary>
        [HttpPut]
        [Route("api/templates/reset/{id}")]
        public async Task<IHttpActionResult> ResetTemplate([FromUri] int id)
        {
            if (!this.ModelState.IsValid)
            {
                return this.BadRequest(this.ModelState);
            }
            // Get existing template from db
            var dbTemplate = await this.db.MailTemplates.FirstOrDefaultAsync(x => x.Id == id);
            if (dbTemplate == null)
            {
                return this.BadRequest($"Could not find template with id {id}");
            }

            // First throws if no default template shares the stored type, so that case fails the
            // request instead of returning bad request.
            var defaultTemplate = Templates.GetDefaultTemplates().First(x => x.Type == dbTemplate.Type);

            // The body is read from the file the default points to, while the subject comes
            // straight from the default.
            dbTemplate.Body = Templates.ReadTemplateBodyFromFile(defaultTemplate);
            dbTemplate.Subject = defaultTemplate.Subject;
            dbTemplate.Customised = false;

            await this.db.SaveChangesAsync();

            // Unlike the edit endpoint, this returns the restored entity so the caller sees the
            // default content.
            return this.Ok(dbTemplate);
        }

    }
}
