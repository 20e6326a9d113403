/*
 * Serves the list of custom attribute types to external API clients. Each type is reduced to a
 * flat DTO, with its linked entity types given only as ids. The query is passed to Ok without
 * being materialised, so it runs when the response is serialized.
 */
using System.Linq;
using System.Web.Http;
using BiPortal.Classes.Utils;
using System.Data.Entity;
using BiPortal.Models.DTOs.External;
using BiPortal.Controllers.WebApiControllers;
using BiPortal.Models.Enums;


namespace BiPortal.Controllers.External
{
    public class ApiCustomAttributeController : BaseController
    {

        [HttpGet]
        [Route("api/external/v1/custom-attributes")]
        [BipApiAuthKey(AllowedApiScopes = ApiScope.Glossary)]
        [RequireStandardNode]
        public IHttpActionResult GetCustomAttributes()
        {
            // Custom attribute types are not filtered or sorted, so the response contains every
            // row in whatever order the database returns.
            var customAttributeTypes = db.CustomAttributeTypes
                .Include(x => x.EntityTypes)
                .Select(x => new ApiCustomAttributeTypeDto()
                {
                    Id = x.Id,
                    Name = x.Name,
                    Description = x.Description,
                    Type = x.Type,
                    SubType = x.SubType,
                    IsRequired = x.IsRequired,
                    EntityTypes = x.EntityTypes.Select(y => y.Id).ToList()
                });

            return Ok(customAttributeTypes);
        }

    }
}
