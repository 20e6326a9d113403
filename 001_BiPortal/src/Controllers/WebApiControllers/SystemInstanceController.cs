using BiPortal.Classes.DirectoryServices;
using BiPortal.Classes.Notifications;
using BiPortal.Classes.Notifications.Services;
using BiPortal.Classes.Utils;
using BiPortal.Models.DTOs;
using BiPortal.Models.Entities;
using BiPortal.Models.Enums;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Net.Mail;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;

namespace BiPortal.Controllers.WebApiControllers
{
    /// <summary>
    /// Endpoints for site-wide settings held as Name/Value rows in the SystemInstance table, plus
    /// the EULA, mail server and helpdesk template settings. Read routes admit Consumer or
    /// GlossaryReader roles. Write and mail routes admit only Administrator.
    /// </summary>
    public class SystemInstanceController : BaseController
    {
        /// <summary>
        /// Gets the system's Navigation Bar Setting
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        [Route("api/settings/navbar")]
        [BipAuthorize(AllowedRoles = RoleTypes.Consumer | RoleTypes.GlossaryReader)]
        [ResponseType(typeof(string))]
        public IHttpActionResult GetNavBarSetting()
        {
            // With no stored row, the navigation slideout defaults to "Show".
            var value = db.SystemInstance.FirstOrDefault(u => u.Name == "NavigationSlideoutStatus");
            if (value == null)
                return Ok("Show");
            else
                return Ok(value.Value);
        }

        /// <summary>
        /// Gets the system's Landing Layout Option setting
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        [Route("api/settings/landingLayoutOption")]
        [BipAuthorize(AllowedRoles = RoleTypes.Consumer | RoleTypes.GlossaryReader)]
        [ResponseType(typeof(string))]
        public IHttpActionResult GetLandingLayoutOptionSetting()
        {
            // With no stored row, the landing layout defaults to "Last Opened Layout".
            var value = db.SystemInstance.FirstOrDefault(si => si.Name == "LandingLayoutOption");
            if (value == null)
                return Ok("Last Opened Layout");
            else
                return Ok(value.Value);
        }

        /// <summary>
        /// Sets a single value on the system instance table, token must be passed to ensure that
        /// person has access to the endpoint
        /// </summary>
        /// <returns></returns>
        [HttpPut]
        [Route("api/Settings")]
        [BipAuthorize(AllowedRoles = RoleTypes.Administrator)]
        [ResponseType(typeof(void))]
        public async Task<IHttpActionResult> PutSettings(SystemInstanceValues instance)
        {
            // Only tracked here. The following SaveChangesAsync is what writes the row.
            AddOrUpdateSystemInstanceItem(instance.Name, instance.Value);
            await db.SaveChangesAsync();

            return Ok();
        }

        /// <summary>
        /// Sets a multiple values on the system instance table, token must be passed to ensure that
        /// person has access to the endpoint
        /// </summary>
        /// <returns></returns>
        [HttpPut]
        [Route("api/Settings/PutSettings")]
        [BipAuthorize(AllowedRoles = RoleTypes.Administrator)]
        [ResponseType(typeof(void))]
        public async Task<IHttpActionResult> PutSettings(SystemInstanceValues[] instance)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            foreach (SystemInstanceValues x in instance)
            {
                AddOrUpdateSystemInstanceItem(x.Name, x.Value);
            }


            // All additions and updates from the loop are committed in one SaveChangesAsync call,
            // so a failure leaves none of them stored.
            await db.SaveChangesAsync();

            return Ok();

        }

        /// <summary>
        /// Gets values from the system instance, if no value found for a lookup, no value will be
        /// returned for that lookup value
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        [Route("api/Settings/GetSettings")]
        [BipAuthorize(AllowedRoles = RoleTypes.Consumer | RoleTypes.GlossaryReader)]
        [ResponseType(typeof(IQueryable<SystemInstance>))]
        public IHttpActionResult GetSettings()
        {
            var lookupNames = SystemInstanceKeys.Keys;

            // Only names listed in SystemInstanceKeys.Keys are returned. A key with no row is
            // simply absent from the result rather than returned with an empty value.
            var instance = db.SystemInstance.Where(x => lookupNames.Contains(x.Name));

            // The query is not run here. It executes when the response is serialized, while the
            // controller's context is still in use.
            return Ok(instance);

        }

        /// <summary>
        /// Gets values from the system instance, if no value found for a lookup, no value will be
        /// returned for that lookup value
        /// </summary>
        /// <returns></returns>
        [Route("api/dataCatalogue/getSettings")]
        [BipAuthorize(AllowedRoles = RoleTypes.GlossaryReader)]
        [ResponseType(typeof(IQueryable<SystemInstance>))]
        public IHttpActionResult GetDataCatalogueSettings()
        {
            var lookupNames = "DefaultDataCatalogueView";

            // Only the values are projected, so the caller receives bare strings without their
            // names.
            var instance = db.SystemInstance.Where(x => lookupNames.Contains(x.Name)).Select(x => x.Value);

            return Ok(instance);

        }

        /// <summary>
        /// Gets values from the system instance, if no value found for a lookup, no value will be
        /// returned for that lookup value
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        [Route("api/generalSetting/getBetaModeSetting")]
        [BipAuthorize(AllowedRoles = RoleTypes.Consumer)]
        [ResponseType(typeof(IQueryable<SystemInstance>))]
        public IHttpActionResult GetBetaModeSettings()
        {
            var lookupNames = SystemInstanceKeys.BetaModeKeys;

            // Only the values for BetaModeKeys are returned, without names. The order follows the
            // database, not the order of BetaModeKeys.
            var instance = db.SystemInstance.Where(x => lookupNames.Contains(x.Name)).Select(x => x.Value);

            return Ok(instance);

        }

        /// <summary>
        /// Returns the setting for Allow Tile Javascript, Defaults to TRUE if no value and not defined in db
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        [Route("api/generalSetting/getAllowTileJavascriptSetting")]
        [BipAuthorize(AllowedRoles = RoleTypes.Consumer)]
        [ResponseType(typeof(bool))]
        public IHttpActionResult GetAllowTileJavascriptSetting()
        {
            // A missing row means true. A row that is present but not "true"/"false" makes
            // Boolean.Parse throw rather than fall back to the default.
            var value = db.SystemInstance.FirstOrDefault(x => x.Name == "AllowTileJavascript");
            if (value == null)
                return Ok(true);
            var setting = Boolean.Parse(value.Value);
            return Ok(setting);

        }

        /// <summary>
        /// Returns the current EULA DTO config
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        [Route("api/settings/eula")]
        [BipAuthorize(AllowedRoles = RoleTypes.Consumer | RoleTypes.GlossaryReader)]
        [ResponseType(typeof(EulaDto))]
        public async Task<IHttpActionResult> GetEulaAsync()
        {
            var eula = await EulaDto.GetAsync(db);

            return Ok(eula);
        }

        /// <summary>
        /// Sets the current EULA configuration
        /// </summary>
        /// <param name="eula"></param>
        /// <returns></returns>
        [HttpPut]
        [Route("api/settings/eula")]
        [BipAuthorize(AllowedRoles = RoleTypes.Administrator)]
        [ResponseType(typeof(void))]
        public async Task<IHttpActionResult> SetEula(EulaDto eula)
        {
            // Error checking
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            await EulaDto.SetAsync(db, eula);
            // This must run after SetAsync so that enforcement uses the anniversary or period just
            // stored, not the previous one.
            await EulaDto.RunPeriodicEnforcementAsync(db);   // In case anniversary or period changed

            return Ok();
        }

        /// <summary>
        /// Forces re-display of the EULA for all users
        /// </summary>
        /// <returns></returns>
        [HttpPut]
        [Route("api/settings/eula/force")]
        [BipAuthorize(AllowedRoles = RoleTypes.Administrator)]
        [ResponseType(typeof(void))]
        public async Task<IHttpActionResult> EulaForce()
        {
            // Error checking
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // Forcing only marks the EULA to be shown again. It is rejected while the EULA is
            // disabled, and in that case nothing is changed or saved.
            var eula = await EulaDto.GetAsync(db);

            if (!eula.Enabled) return BadRequest("EULA is not enabled, you cannot reset EULA acceptance.");

            // Force it
            EulaDto.SetShowEula(db, true);

            // Save
            await db.SaveChangesAsync();

            return Ok();
        }

        /// <summary>
        /// Gets the email server details
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        [Route("api/settings/email")]
        [BipAuthorize(AllowedRoles = RoleTypes.Administrator)]
        [ResponseType(typeof(IMailServer))]
        public IHttpActionResult GetEmailSettings()
        {
            // Returns whichever server configuration the factory yields, including its settings as
            // stored.
            IMailServer mailServer = MailServerFactory.Get(false);
            return Ok(mailServer);
        }

        /// <summary>
        /// Gets whether email is enabled
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        [Route("api/settings/email/enabled")]
        [BipAuthorize(AllowedRoles = RoleTypes.Consumer | RoleTypes.GlossaryReader)]
        [ResponseType(typeof(bool))]
        public IHttpActionResult GetEmailEnabled()
        {
            IMailServer mailServer = MailServerFactory.Get(false);
            // Non-administrators get only the enabled flag, not the server details.
            return Ok(mailServer.Enabled);
        }

        /// <summary>
        /// Changes/Saves the various SMTP email settings.
        /// </summary>
        /// <param name="mailServer"></param>
        /// <returns></returns>
        [HttpPut]
        [Route("api/settings/email/smtp")]
        [BipAuthorize(AllowedRoles = RoleTypes.Administrator)]
        [ResponseType(typeof(void))]
        public async Task<IHttpActionResult> PutSmtpEmailSettings(SmtpMailServer mailServer)
        {
            // Error checking
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // Persist receives the context and does its own storing, so there is no
            // SaveChangesAsync call in this action.
            await MailServerFactory.Persist(db, mailServer, false);

            return Ok();
        }

        /// <summary>
        /// Changes/Saves the various Graph API email settings.
        /// </summary>
        /// <param name="mailServer"></param>
        /// <returns></returns>
        [HttpPut]
        [Route("api/settings/email/graphapi")]
        [BipAuthorize(AllowedRoles = RoleTypes.Administrator)]
        [ResponseType(typeof(void))]
        public async Task<IHttpActionResult> PutGraphApiEmailSettings(GraphApiMailServer mailServer)
        {
            // Error checking
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            await MailServerFactory.Persist(db, mailServer, false);

            return Ok();
        }

        /// <summary>
        /// Test the settings and sends a SMTP email to the current user
        /// </summary>
        /// <param name="ms"></param>
        /// <returns></returns>
        [HttpPost]
        [Route("api/settings/email/smtp/test")]
        [BipAuthorize(AllowedRoles = RoleTypes.Administrator)]
        [ResponseType(typeof(string))]
        public async Task<IHttpActionResult> TestSmtpEmailNotification(SmtpMailServer ms)
        {
            string ValidationMessage;
            // Validation runs before the directory lookup and the send, so invalid settings never
            // reach the mail server. These settings are tested only, never persisted by this
            // action.
            if (!ms.IsValid(out ValidationMessage))
            {
                return BadRequest(ValidationMessage);
            }

            IDirectoryActions actions = DirectoryServicesFactory.GetActions();
            // The test message goes to the signed-in administrator, not to any configured
            // recipient.
            var curUser = await actions.GetSignedInUser();

            TestEmailNotification test = null;
            try
            {
                test = new TestEmailNotification(curUser, ms);
                await test.SendNotificationsAsync();
                // This message is returned only after SendNotificationsAsync completes without
                // throwing.
                return Ok("Your email has been sent. If you receive the email, make sure to save your settings.");
            }
            catch (SmtpException e)
            {
                // Three SMTP status codes are mapped to readable messages for the settings form.
                // Every other SMTP code is returned as a 500 response with the exception.
                switch (e.StatusCode)
                {
                    case SmtpStatusCode.MustIssueStartTlsFirst:
                        return BadRequest("Invalid Email Address or Password.");

                    case SmtpStatusCode.TransactionFailed:
                        return BadRequest("Invalid Sender Email.");

                    case SmtpStatusCode.GeneralFailure:
                        return BadRequest("Invalid SMTP Server or SMTP Port.");

                    default:
                        return InternalServerError(e);
                }
            }
            catch (Exception e)
            {
                return InternalServerError(e);
            }
            finally
            {
                test.Dispose();
            }
        }

        /// <summary>
        /// Test the settings and sends a GraphApi email to the current user
        /// </summary>
        /// <param name="ms"></param>
        /// <returns></returns>
        [HttpPost]
        [Route("api/settings/email/graphapi/test")]
        [BipAuthorize(AllowedRoles = RoleTypes.Administrator)]
        [ResponseType(typeof(string))]
        public async Task<IHttpActionResult> TestGraphApiEmailNotification(GraphApiMailServer ms)
        {
            string ValidationMessage;
            if (!ms.IsValid(out ValidationMessage))
            {
                return BadRequest(ValidationMessage);
            }

            IDirectoryActions actions = DirectoryServicesFactory.GetActions();
            var curUser = await actions.GetSignedInUser();

            TestEmailNotification test = null;
            try
            {
                // Graph API failures are not broken down by cause; any exception becomes a 500
                // response.
                test = new TestEmailNotification(curUser, ms);
                await test.SendNotificationsAsync();
                return Ok("Your email has been sent. If you receive the email, make sure to save your settings.");
            }
            catch (Exception e)
            {
                return InternalServerError(e);
            }
            finally
            {
                test.Dispose();
            }
        }

        /// <summary>
        /// Get the Helpdesk Settings
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        [Route("api/settings/helpdesk")]
        [BipAuthorize(AllowedRoles = RoleTypes.Consumer | RoleTypes.GlossaryReader)]
        [ResponseType(typeof(HelpdeskSettings))]
        public IHttpActionResult GetHelpdeskSettings()
        {
            // First throws InvalidOperationException when either the "HelpdeskMode" row or the
            // "externalHelpdesk" template is missing. Unlike the navbar and layout getters, there
            // is no fallback default.
            var helpdeskModeInstance = db.SystemInstance.First(x => x.Name == "HelpdeskMode");

            var helpdeskEmailTemplate = db.MailTemplates.First(x => x.Type == "externalHelpdesk");

            HelpdeskSettings settings = new HelpdeskSettings
            {
                Mode = helpdeskModeInstance.Value,
                ExternalRecipients = Newtonsoft.Json.JsonConvert.DeserializeObject<List<string>>(helpdeskEmailTemplate.Recipient)

            };

            return Ok(settings);
        }

        /// <summary>
        /// Changes/Saves the current helpdesk settings.
        /// </summary>
        /// <param name="settings"></param>
        /// <returns></returns>
        [HttpPut]
        [Route("api/settings/helpdesk")]
        [BipAuthorize(AllowedRoles = RoleTypes.Administrator)]
        [ResponseType(typeof(void))]
        public async Task<IHttpActionResult> PutHelpdeskSettings(HelpdeskSettings settings)
        {
            // Error checking
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // The mode row is created if absent, and saved together with the template recipients
            // in the single SaveChangesAsync below.
            AddOrUpdateSystemInstanceItem("HelpdeskMode", settings.Mode);

            // This covers both the general and the asset helpdesk templates. If neither row
            // exists, the recipients are silently not stored, while the mode is still saved.
            var templates = db.MailTemplates.Where(x => x.Type == "externalHelpdesk" || x.Type == "externalHelpdeskAsset");
            // The recipients are serialized once and the same JSON is written to both template
            // types. GetHelpdeskSettings reads only "externalHelpdesk", so the two types stay in
            // step only through this write.
            string serializedRecipients = JsonConvert.SerializeObject(settings.ExternalRecipients);
            foreach (var template in templates)
            {
                template.Recipient = serializedRecipients;
            }


            await db.SaveChangesAsync();
            return Ok();
        }

        /// <summary>
        /// Returns the status of the Default Discussion setting
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        [Route("api/settings/discussions/enabled")]
        [BipAuthorize(AllowedRoles = RoleTypes.Consumer)]
        [ResponseType(typeof(bool))]
        public IHttpActionResult GetDiscussionEnabled()
        {
            // First throws when the row is absent, so "DefaultDiscussion" must exist.
            // Boolean.Parse accepts only "true" or "false" (case-insensitive, surrounding
            // whitespace allowed) and throws FormatException on anything else, including null.
            var value = db.SystemInstance.First(x => x.Name == "DefaultDiscussion");
            var setting = Boolean.Parse(value.Value);
            return Ok(setting);
        }

        /// <summary>
        /// Returns the status of the Default Sharing setting
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        [Route("api/settings/sharing/enabled")]
        [BipAuthorize(AllowedRoles = RoleTypes.Consumer)]
        [ResponseType(typeof(bool))]
        public IHttpActionResult GetSharingEnabled()
        {
            // Same rules as GetDiscussionEnabled: the "DefaultSharing" row must exist and hold a
            // parseable boolean.
            var value = db.SystemInstance.First(x => x.Name == "DefaultSharing");
            var setting = Boolean.Parse(value.Value);
            return Ok(setting);
        }

        /// <summary>
        /// Adds a new or updates an existing item on the system instance table
        /// </summary>
        /// <param name="name"></param>
        /// <param name="value"></param>
        private void AddOrUpdateSystemInstanceItem(string name, string value)
        {
            // This looks the name up in the database and inserts a row when none matches. Nothing
            // is saved here; callers must call SaveChangesAsync afterwards.
            var si = db.SystemInstance.FirstOrDefault(x => x.Name == name);
            if (si == null)
            {
                si = new SystemInstance()
                {
                    Name = name,
                    Value = value
                };
                db.SystemInstance.Add(si);
            }
            else
            {
                si.Value = value;
            }
        }
    }
}
