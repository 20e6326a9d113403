/*
 * Serves entity types to external API clients and builds example entity payloads for a given type.
 * GetEntityType projects each type into a DTO that lists its entity ids and custom attribute type
 * ids. GetEntityTypeSample loads one type together with its custom attribute types and returns an
 * ApiEntityForCreationDto filled with placeholder values. A lazy iterator produces one sample
 * custom attribute for each attribute type, choosing the value from the type's Type and SubType
 * strings.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;
using BiPortal.Classes.Utils;
using System.Data.Entity;
using System.Threading.Tasks;
using BiPortal.Models.DTOs;
using BiPortal.Models.DTOs.External;
using BiPortal.Models.Entities;
using BiPortal.Classes.DataGlossary;
using BiPortal.Controllers.WebApiControllers;
using BiPortal.Models.Enums;
using System;

namespace BiPortal.Controllers.External
{
    public class ApiEntityTypeController : BaseController
    {    
        [HttpGet]
        [Route("api/external/v1/entity-types")]
        [BipApiAuthKey(AllowedApiScopes = ApiScope.Glossary)]
        [RequireStandardNode]
        public IHttpActionResult GetEntityType()
        {
            // Entities and CustomAttributeTypes are sent only as id sequences, so clients must
            // call the other endpoints to get details.
            var entityTypes = db.BIAssetTypes
                .Include(x => x.CustomAttributeTypes)
                .Include(x => x.Entities)
                .Select(x => new ApiEntityTypeDto()
                {
                    Id = x.Id,
                    SubType = x.SubType,
                    Type = x.Type,
                    Entities = x.Entities.Select(y => y.Id),
                    CustomAttributeTypes = x.CustomAttributeTypes.Select(y => y.Id)
                });

            return Ok(entityTypes);
        }

        [HttpGet]
        [Route("api/external/v1/entity-types/{entityTypeId}/example")]
        [RequireStandardNode]
        [BipApiAuthKey(AllowedApiScopes = ApiScope.Glossary)]
        public async Task<IHttpActionResult> GetEntityTypeSample([FromUri] int entityTypeId)
        {
            // Find type related to type id
            BIAssetType relatedEntityType = await db.BIAssetTypes.Include(entityType => entityType.CustomAttributeTypes)
                .FirstOrDefaultAsync(entityType => entityType.Id == entityTypeId);
            // An unknown id throws a plain Exception instead of returning a not-found result.
            if (relatedEntityType == null) throw new Exception($"Invalid Entity Type ID of '{entityTypeId}' provided.");

            // Id is 0 and TempId is 1 to show the shape of a new, unsaved entity. EntityType
            // repeats the requested id, and AssociationType is always Api.
            return Ok(new ApiEntityForCreationDto()
            {
                Id = 0,
                Name = "Example Entity",
                CustomAttributes = GetCustomAttributeSamplesForTypes(relatedEntityType.CustomAttributeTypes),
                EntityType = entityTypeId,
                AssociationType = EntityAssociationType.Api,
                AssociatedObjectId = "1", // Unique Id here pointing to another system
                TempId = 1
            });
        }

        /// <summary>
        /// Produces one DTO per attribute type, on demand through yield return. The sequence is
        /// enumerated when the response is serialized. By then CustomAttributeTypes has already
        /// been loaded through Include. A Type value that matches no case still yields a DTO, but
        /// its Value is left unset.
        /// </summary>
        private IEnumerable<ApiCustomAttributeDto> GetCustomAttributeSamplesForTypes(IEnumerable<CustomAttributeType> types)
        {
            foreach (var type in types)
            {
                // Every sample attribute gets TempId 1, the same value as the sample entity's
                // TempId.
                var result = new ApiCustomAttributeDto() { CustomAttributeTypeId = type.Id, TempId = 1 };
                switch (type.Type)
                {
                    case "Text":
                        {
                            // Multiline text gets a long two-paragraph sample; any other Text
                            // subtype gets a short phrase.
                            if (type.SubType == "Multiline")
                            {
                                result.Value = "Lorem ipsum dolor sit amet, consectetur adipiscing elit. Nam at odio eget nisl suscipit porttitor gravida id nisl. Quisque tincidunt elit at quam ornare dignissim. Pellentesque condimentum augue vel nulla eleifend, quis pulvinar mauris euismod. Mauris elementum, lectus eget posuere fringilla, nisi nulla accumsan lectus, in sagittis odio felis ac eros. Donec ultricies eleifend viverra. Suspendisse bibendum porta blandit. Maecenas ut imperdiet eros. Nulla mattis velit libero, ac gravida diam mollis ut. Donec vel semper velit. Pellentesque a ex quam.\r\n\r\nPraesent hendrerit blandit purus nec tempor. Nulla ornare sagittis mollis. Nulla ut ligula at neque porttitor pulvinar laoreet sit amet orci. Mauris a metus lobortis ligula congue facilisis id ut ligula. Cras ultrices risus nulla, eget aliquam nisi bibendum sit amet. Maecenas ut ex hendrerit, euismod metus vel, posuere purus. Fusce ut quam vitae erat auctor interdum. Sed euismod faucibus lorem quis pulvinar. Sed eu dui non nisl lacinia ultrices at id turpis. Vestibulum nec libero ac ex facilisis fermentum. Mauris maximus dapibus eros, nec viverra diam feugiat vel. Nullam tempus viverra erat, et finibus nisi ultricies quis. Praesent a ipsum non purus facilisis congue eu nec mi.";
                            }
                            else
                            {
                                result.Value = "Example Text Value";
                            }

                            break;
                        }
                    case "Person":
                    case "Person-Group":
                    case "Group":
                        {
                            // For Person, Person-Group and Group types, a Multi subtype gives
                            // Guid.Empty, a comma, then a newly generated Guid, so the second part
                            // changes on every call. Any other subtype gives Guid.Empty alone.
                            result.Value = type.SubType == "Multi" ?
                                $"{Guid.Empty},{Guid.NewGuid()}" :
                                $"{Guid.Empty}";
                            break;
                        }

                    case "True-False":
                        {
                            // Boolean attributes are represented as the string "True", not as a
                            // bool.
                            result.Value = "True";
                            break;
                        }
                }

                // The DTO is yielded even when no case matched, so the number of sample attributes
                // always equals the number of attribute types.
                yield return result;
            }
        }
    }
}
