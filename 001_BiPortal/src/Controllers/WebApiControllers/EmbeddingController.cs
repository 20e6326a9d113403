using BiPortal.Classes.BuiltInTypes.Evrilia;
using BiPortal.Classes.BuiltInTypes.Pbi;
using BiPortal.Classes.BuiltInTypes.Pbis;
using BiPortal.Classes.BuiltInTypes.Ssrs;
using BiPortal.Classes.BuiltInTypes.TabServ;
using BiPortal.Classes.BuiltInTypes.ThoughtSpot;
using BiPortal.Classes.Content;
using BiPortal.Classes.Utils;
using BiPortal.Models.DTOs;
using BiPortal.Models.Enums;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;

namespace BiPortal.Controllers.WebApiControllers
{
    /// <summary>
    /// Administrator endpoints that switch embedded report platforms on or off. Every enable first
    /// disables the same type and then enables it, so calling enable again replaces the stored
    /// state instead of adding to it.
    /// </summary>
    public class EmbeddingController : BaseController
    {
        #region enable methods
        /// <summary>
        /// Enables SSRS by setting Settings.IsEnabled to True
        /// </summary>
        [HttpPost]
        [Route("api/embedding/ssrs/enable")]
        [ResponseType(typeof(void))]
        [BipAuthorize(AllowedRoles = RoleTypes.Administrator)]
        public async Task<IHttpActionResult> EnableSsrs()
        {
            SsrsGroup group = new SsrsGroup();
            // Disabling first clears any earlier enabled state for the type before it is enabled
            // again.
            await Embedding.DisableTypeAsync(group);
            await Embedding.EnableTypeAsync(group);
            return Ok();
        }
        /// <summary>
        /// Disables SSRS by setting Settings.IsEnabled to False
        /// </summary>
        [HttpPost]
        [Route("api/embedding/ssrs/disable")]
        [ResponseType(typeof(void))]
        [BipAuthorize(AllowedRoles = RoleTypes.Administrator)]
        public async Task<IHttpActionResult> DisableSsrs()
        {
            SsrsGroup group = new SsrsGroup();
            await Embedding.DisableTypeAsync(group);
            return Ok();
        }
        /// <summary>
        /// Enables PBIS by setting Settings.IsEnabled to True and Settings.JSON to the corresponding PbisSettings object
        /// </summary>
        [HttpPost]
        [Route("api/embedding/pbis/enable")]
        [ResponseType(typeof(void))]
        [BipAuthorize(AllowedRoles = RoleTypes.Administrator)]
        public async Task<IHttpActionResult> EnablePbis(PbisSettings pbisSettings)
        {
            PbisGroup group = new PbisGroup(pbisSettings);
            await Embedding.DisableTypeAsync(group);
            await Embedding.EnableTypeAsync(group);
            return Ok();
        }
        /// <summary>
        /// Disables PBIS by setting Settings.IsEnabled to False
        /// </summary>
        [HttpPost]
        [Route("api/embedding/pbis/disable")]
        [ResponseType(typeof(void))]
        [BipAuthorize(AllowedRoles = RoleTypes.Administrator)]
        public async Task<IHttpActionResult> DisablePbis()
        {
            // Only the group type decides what is disabled, and the EnableExcel flag here has no
            // bearing on the disable call.
            PbisSettings pbisSettings = new PbisSettings
            {
                EnableExcel = true
            };
            PbisGroup group = new PbisGroup(pbisSettings);
            await Embedding.DisableTypeAsync(group);
            return Ok();
        }
        /// <summary>
        /// Enables PBI by creating OAuthProxy records and by setting Settings.IsEnabled to True, Settings.JSON.IsProUsers to False 
        /// and Settings.JSON.OAuthProxyIds to the created ids
        /// </summary>
        [HttpPost]
        [Route("api/embedding/pbi/enableappownsdata")]
        [ResponseType(typeof(void))]
        [BipAuthorize(AllowedRoles = RoleTypes.Administrator)]
        public async Task<IHttpActionResult> EnablePbiAppOwnsData(List<PbiAppOwnsData> pbiAppOwnsData)
        {
            // Proxy records are created before the settings that reference them. If a later step
            // fails, those records remain but are not referenced by any settings.
            List<int> oAuthProxyIds = await Embedding.CreateOAuthProxyAsync(pbiAppOwnsData);
            PbiSettings pbiSettings = new PbiSettings
            {
                IsProUsers = false,
                OAuthProxyIds = oAuthProxyIds
            };
            PbiGroup group = new PbiGroup(pbiSettings);
            await Embedding.DisableTypeAsync(group);
            await Embedding.EnableTypeAsync(group);
            return Ok();
        }
        /// <summary>
        /// Enables PBI by setting Settings.IsEnabled to True and Settings.JSON.IsProUsers to True
        /// </summary>
        [HttpPost]
        [Route("api/embedding/pbi/enableuserownsdata")]
        [ResponseType(typeof(void))]
        [BipAuthorize(AllowedRoles = RoleTypes.Administrator)]
        public async Task<IHttpActionResult> EnablePbi()
        {
            PbiSettings pbiSettings = new PbiSettings
            {
                IsProUsers = true,
                OAuthProxyIds = new List<int>()
            };
            PbiGroup group = new PbiGroup(pbiSettings);
            await Embedding.DisableTypeAsync(group);
            await Embedding.EnableTypeAsync(group);
            return Ok();
        }
        /// <summary>
        /// Disables PBI by setting Settings.IsEnabled to False
        /// </summary>
        [HttpPost]
        [Route("api/embedding/pbi/disable")]
        [ResponseType(typeof(void))]
        [BipAuthorize(AllowedRoles = RoleTypes.Administrator)]
        public async Task<IHttpActionResult> DisablePbi()
        {
            // Disabling needs only the group type, so empty settings are enough here.
            PbiSettings pbiSettings = new PbiSettings();
            PbiGroup group = new PbiGroup(pbiSettings);
            await Embedding.DisableTypeAsync(group);
            return Ok();
        }
        /// <summary>
        /// Enables TS by creating a HttpCall record and by setting Settings.IsEnabled to True and to the Settings.JSON.HttpCallId 
        /// the created id
        /// </summary>
        [HttpPost]
        [Route("api/embedding/ts/enable")]
        [ResponseType(typeof(void))]
        [BipAuthorize(AllowedRoles = RoleTypes.Administrator)]
        public async Task<IHttpActionResult> EnableTs(ThoughtSpotConfig tsConfig)
        {
            // A new call record is created on every enable. Enabling twice makes two records, and
            // only the latest id is kept in the settings.
            int httpCallId = await Embedding.CreateHttpCallAsync(tsConfig.GetHttpCallConfig);
            TsSettings tsSettings = new TsSettings
            {
                HttpCallId = httpCallId
            };
            TsGroup group = new TsGroup(tsSettings);
            await Embedding.DisableTypeAsync(group);
            await Embedding.EnableTypeAsync(group);
            return Ok();
        }
        /// <summary>
        /// Disables TS by setting Settings.IsEnabled to False
        /// </summary>
        [HttpPost]
        [Route("api/embedding/ts/disable")]
        [ResponseType(typeof(void))]
        [BipAuthorize(AllowedRoles = RoleTypes.Administrator)]
        public async Task<IHttpActionResult> DisableTs()
        {
            TsSettings tsSettings = new TsSettings();
            TsGroup group = new TsGroup(tsSettings);
            await Embedding.DisableTypeAsync(group);
            return Ok();
        }
        /// <summary>
        /// Enables TableauServer by setting Settings.IsEnabled to True
        /// </summary>
        [HttpPost]
        [Route("api/embedding/tabserv/enable")]
        [ResponseType(typeof(void))]
        [BipAuthorize(AllowedRoles = RoleTypes.Administrator)]
        public async Task<IHttpActionResult> EnableTabServ()
        {
            TabServGroup group = new TabServGroup();
            await Embedding.DisableTypeAsync(group);
            await Embedding.EnableTypeAsync(group);
            return Ok();
        }
        /// <summary>
        /// Disables TableauServer by setting Settings.IsEnabled to False
        /// </summary>
        [HttpPost]
        [Route("api/embedding/tabserv/disable")]
        [ResponseType(typeof(void))]
        [BipAuthorize(AllowedRoles = RoleTypes.Administrator)]
        public async Task<IHttpActionResult> DisableTabServ()
        {
            TabServGroup group = new TabServGroup();
            await Embedding.DisableTypeAsync(group);
            return Ok();
        }
        /// <summary>
        /// Enables Evrilia by creating a HttpCall record and by setting Settings.IsEnabled to True and to the Settings.JSON.HttpCallId 
        /// the created id
        /// </summary>
        [HttpPost]
        [Route("api/embedding/evrilia/enable")]
        [ResponseType(typeof(void))]
        [BipAuthorize(AllowedRoles = RoleTypes.Administrator)]
        public async Task<IHttpActionResult> EnableEvrilia(EvriliaConfig evriliaConfig)
        {
            // As with ThoughtSpot, each enable creates a fresh call record, and the settings hold
            // only the newest id.
            int httpCallId = await Embedding.CreateHttpCallAsync(evriliaConfig.GetHttpCallConfig);
            EvriliaSettings evriliaSettings = new EvriliaSettings
            {
                HttpCallId = httpCallId
            };
            EvriliaGroup group = new EvriliaGroup(evriliaSettings);
            await Embedding.DisableTypeAsync(group);
            await Embedding.EnableTypeAsync(group);
            return Ok();
        }
        /// <summary>
        /// Disables Evrilia by setting Settings.IsEnabled to False
        /// </summary>
        [HttpPost]
        [Route("api/embedding/evrilia/disable")]
        [ResponseType(typeof(void))]
        [BipAuthorize(AllowedRoles = RoleTypes.Administrator)]
        public async Task<IHttpActionResult> DisableEvrilia()
        {
            EvriliaSettings evriliaSettings = new EvriliaSettings();
            EvriliaGroup group = new EvriliaGroup(evriliaSettings);
            await Embedding.DisableTypeAsync(group);
            return Ok();
        }
        #endregion
    }
}
