/*
 * Serves paged GET endpoints for data catalogue entities, custom attribute types and custom
 * attributes, building each page through the base class's CreatePayloadAsync. Because these
 * records link to each other, each endpoint trims the back-links of related objects after paging.
 * The result is then written with this controller's own JSON settings instead of Ok. The Entity
 * route keeps full link lists only for entities on the current page.
 */
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Http;
using BiPortal.Classes.Utils;
using BiPortal.Models;
using BiPortal.Models.Entities;
using BiPortal.Models.Enums;
using BiPortal.Classes.Connectors.Ebip.Models;
using Newtonsoft.Json;

namespace BiPortal.Controllers.BridgeControllers
{
    [RoutePrefix("api/bridge")]
    [BipApiAuthKey(AllowedApiScopes = ApiScope.Bridge)]
    public class DataCatalogueSyncController : BaseBridgeController
    {
        private readonly JsonSerializerSettings jsonSettings;
        public DataCatalogueSyncController()
        {
            // Ignoring reference loops makes the serializer skip a property that points back to an
            // object it is already writing, rather than throwing.
            jsonSettings = new JsonSerializerSettings
            {
                MaxDepth = 1,
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore
            };
        }

        [Route("Entity")]
        [HttpGet]
        public async Task<IHttpActionResult> GetTermsPayloadAsync()
        {
            var result = dbContext.Entity.Include(entity => entity.Sources).Include(entity => entity.Targets).OrderBy(entity => entity.Id);
            // The query is paged first; clearing the nested Sources and Targets of related entities
            // that are not on the page cuts each entity graph to one level before it is written out.
            var payload = await CreatePayloadAsync(result, PageNumber);
            foreach(var entity in payload.Results)
            {
                if (entity.Sources != null)
                {
                    foreach(var source in entity.Sources)
                    {
                        // Entities on this page keep their own links, since they are written out
                        // in full as results; only related entities from outside the page are
                        // trimmed.
                        if (payload.Results.Contains(source))
                        {
                            continue;
                        }
                        source.Sources = null;
                        source.Targets = null;
                    }
                }
                if (entity.Targets != null)
                {
                    foreach (var target in entity.Targets)
                    {
                        if (payload.Results.Contains(target))
                        {
                            continue;
                        }
                        target.Sources = null;
                        target.Targets = null;
                    }
                }
            }
            // Json with these settings replaces Ok, so the loop handling applies to this response.
            return Json(payload, jsonSettings);
        }

        [Route("CustomAttributeType")]
        [HttpGet]
        public async Task<IHttpActionResult> GetCustomAttributeTypePayloadAsync()
        {
            var payload = await CreatePayloadAsync(
                dbContext.CustomAttributeTypes.Include(entity => entity.EntityTypes).OrderBy(entity => entity.Id),
                PageNumber);

            foreach (var item in payload.Results)
            {
                // Clearing each entity type's CustomAttributeTypes list stops the link from being
                // written back under every entity type.
                foreach (var entityType in item.EntityTypes)
                {
                    entityType.CustomAttributeTypes = null;
                }
            }

            return Json(payload, jsonSettings);
        }
        [Route("CustomAttribute")]
        [HttpGet]
        public async Task<IHttpActionResult> GetCustomAttributePayloadAsync()
        {
            var payload = await CreatePayloadAsync(
                dbContext.CustomAttributes.OrderBy(entity => entity.Id),
                PageNumber);

            return Json(payload, jsonSettings);
        }
    }
}
