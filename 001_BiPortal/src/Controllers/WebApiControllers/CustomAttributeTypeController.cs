/*
 * Serves custom attribute types over HTTP: reading them per asset type or in full, and creating,
 * updating and deleting them on a standard node. Each action works on the db context inherited
 * from BaseController, projects entities into CustomAttributeTypeDto, and saves once per write
 * request. An update also deletes stored attribute values on entities whose type is unlinked from
 * the attribute type. Creation refuses names already in use, ignoring case, and ties the new type
 * to the internal source system.
 */
namespace BiPortal.Controllers.WebApiControllers
{
    using System;
    using System.Collections.Generic;
    using System.Data.Entity;
    using System.Linq;
    using System.Net;
    using System.Threading.Tasks;
    using System.Web.Http;
    using System.Web.Http.Description;
    using Classes.Utils;
    using Models.DTOs;
    using Models.Entities;
    using Models.Enums;
    using Models.Extensions;

    public class CustomAttributeTypeController : BaseController
    {
        [HttpGet]
        [Route("api/customAttributeTypes/getSlicer/{entityTypeId}")]
        [BipAuthorize(AllowedRoles = RoleTypes.GlossaryReader)]
        public async Task<IHttpActionResult> GetSlicers(int entityTypeId)
        {
            // The Where keeps the one asset type, then SelectMany flattens its attribute types
            // into a single DTO list. An unknown entityTypeId gives an empty list, not NotFound,
            // and pinning is not projected.
            var result = await db
                .BIAssetTypes
                .Include("CustomAttributeTypes")
                .Where(x => x.Id == entityTypeId)
                .SelectMany(y => y.CustomAttributeTypes.Select(x => new CustomAttributeTypeDto
                {
                    Id = x.Id,
                    Name = x.Name,
                    Description = x.Description,
                    Type = x.Type,
                    SubType = x.SubType,
                    IsRequired = x.IsRequired
                }))
                .ToListAsync();

            return Ok(result);
        }

        [HttpGet]
        [Route("api/customAttributeTypes")]
        [BipAuthorize(AllowedRoles = RoleTypes.Administrator)]
        public IQueryable<CustomAttributeTypeDto> GetCustomAttributes()
        {
            // Zero means no filter, and only control nodes read the sourceSystem query value, so
            // other nodes get every attribute type. A value such as "abc" fails int.TryParse, and
            // sourceSystem=0 equals the default, so both also leave the filter off.
            int sourceSystemId = 0;
            if (NodeConfiguration.IsControl)
            {
                if (Request.TryGetQueryValue("sourceSystem", out string requestSourceSystemId)
                    && int.TryParse(requestSourceSystemId, out int querySourceSystemId))
                {
                    sourceSystemId = querySourceSystemId;
                }
            }

            var customAttributeTypes = db.CustomAttributeTypes
                .Include(x => x.EntityTypes);

            if (sourceSystemId != default)
            {
                customAttributeTypes = customAttributeTypes.Where(entity => entity.SourceSystemId == sourceSystemId);
            }

            // The query is returned unexecuted, so it runs when Web API writes the response; each
            // DTO carries its linked entity type ids and all stored values.
            var result = customAttributeTypes.Select(x => new CustomAttributeTypeDto
            {
                Id = x.Id,
                Name = x.Name,
                Description = x.Description,
                Type = x.Type,
                SubType = x.SubType,
                IsRequired = x.IsRequired,
                IsPinned = x.IsPinned,
                EntityTypes = x.EntityTypes.Select(y => y.Id).ToList(),
                CustomAttributes = x.CustomAttributes.Select(y => new CustomAttributeDto
                {
                    EntityId = y.EntityId,
                    CustomAttributeTypeId = y.CustomAttributeTypeId,
                    Value = y.Value
                }).ToList(),
            });

            return result;
        }

        [HttpGet]
        [Route("api/customAttributeTypes/{entityTypeId}")]
        [BipAuthorize(AllowedRoles = RoleTypes.Consumer | RoleTypes.GlossaryReader)]
        public async Task<IHttpActionResult> GetCustomAttributeTypesById(int entityTypeId)
        {
            // Unlike GetSlicers, Select keeps the nested collection and FirstAsync takes the
            // single matching asset type, so the body is that type's attribute DTOs; the asset
            // type is expected to exist.
            var result = await db
                .BIAssetTypes
                .Include("CustomAttributeTypes.CustomAttributes")
                .Where(x => x.Id == entityTypeId)
                .Select(y => y.CustomAttributeTypes.Select(x => new CustomAttributeTypeDto
                {
                    Id = x.Id,
                    Name = x.Name,
                    Description = x.Description,
                    Type = x.Type,
                    SubType = x.SubType,
                    IsRequired = x.IsRequired,
                    IsPinned = x.IsPinned
                }))
                .FirstAsync();

            return Ok(result);
        }

        [HttpDelete]
        [Route("api/customAttributeTypes/{id}")]
        [ResponseType(typeof(void))]
        [RequireStandardNode]
        [BipAuthorize(AllowedRoles = RoleTypes.Administrator)]
        public async Task<IHttpActionResult> DeleteCustomAttributeType(int id)
        {
            // FindAsync looks up by primary key and checks entities the context already tracks
            // before querying.
            CustomAttributeType customAttributeType = await db.CustomAttributeTypes.FindAsync(id);

            if (customAttributeType == null)
            {
                return NotFound();
            }

            db.CustomAttributeTypes.Remove(customAttributeType);
            await db.SaveChangesAsync();

            return Ok();
        }

        [HttpPut]
        [Route("api/customAttributeTypes/{id}")]
        [ResponseType(typeof(void))]
        [RequireStandardNode]
        [BipAuthorize(AllowedRoles = RoleTypes.Administrator)]
        public async Task<IHttpActionResult> PutCustomAttributeType(int id, CustomAttributeTypeDto customAttributeTypeDto)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // The route id must match the body Id, so a body describing one type cannot be saved
            // over another.
            if (id != customAttributeTypeDto.Id)
            {
                return BadRequest();
            }

            var customAttributeData = db
                .CustomAttributeTypes
                .Include(x => x.EntityTypes)
                .Include(x => x.CustomAttributes)
                .FirstOrDefault(x => x.Id == id);

            if (customAttributeData == null)
                return NotFound();
            
            // Example: stored links {1,2,3} and DTO ids {2,3,4}. Except yields {1}, so this
            // attribute's values on entities of type 1 are deleted, while type 4 gains the link
            // with no values.
            var entityTypes = customAttributeData.EntityTypes.Select(x => x.Id).ToList();

            //Find which entity types have been removed
            var entityTypesToFilterBy = entityTypes.Except(customAttributeTypeDto.EntityTypes);

            //Get custom attributes from database filtered by deleted entity types
            var customAttributesToDelete = await db.CustomAttributes
                .Where(customAttribute => customAttribute.CustomAttributeTypeId == customAttributeTypeDto.Id)
                .Where(customAttribute => entityTypesToFilterBy.Contains(customAttribute.Entity.EntityTypeId))
                .ToListAsync();

            //Delete custom attributes
            db.CustomAttributes.RemoveRange(customAttributesToDelete);

            // Type and SubType are not copied, so an existing attribute type keeps the data type
            // it was created with.
            customAttributeData.Name = customAttributeTypeDto.Name;
            customAttributeData.Description = customAttributeTypeDto.Description;
            customAttributeData.IsRequired = customAttributeTypeDto.IsRequired;
            customAttributeData.IsPinned = customAttributeTypeDto.IsPinned;

            // remove relational type entries
            customAttributeData.EntityTypes.Clear();
            // and add the selected ones
            customAttributeData.EntityTypes = db.BIAssetTypes
                .Where(x => customAttributeTypeDto.EntityTypes.Contains(x.Id))
                .ToList();

            // One save commits the value deletions, field edits and link changes together.
            await db.SaveChangesAsync();

            return StatusCode(HttpStatusCode.NoContent);
        }

        [HttpPost]
        [Route("api/customAttributeTypes")]
        [ResponseType(typeof(void))]
        [RequireStandardNode]
        [BipAuthorize(AllowedRoles = RoleTypes.Administrator)]
        public async Task<IHttpActionResult> PostCustomAttributeType(CustomAttributeTypeDto customAttributeType)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // Duplicate names are rejected before any entity is built.
            var exists = await AnyCustomAttributesWithSameName(customAttributeType);

            if (exists)
                return BadRequest("A custom attribute already exists with this name.");
            
            // Every created type belongs to the internal source system; if no source system of
            // that connector type exists, the request is refused.
            var sourceSystem = db.SourceSystems.FirstOrDefault(x => x.Type == ConnectorTypes.Internal.ToString());

            if (sourceSystem == null)
                return BadRequest("Cannot create custom attribute type.Source system Id not found");

            // Entity type ids that match no asset type are skipped, as in the update.
            var result = new CustomAttributeType()
            {
                Name = customAttributeType.Name,
                Description = customAttributeType.Description,
                Type = customAttributeType.Type,
                SubType =customAttributeType.SubType,
                IsRequired = customAttributeType.IsRequired,
                IsPinned = customAttributeType.IsPinned,
                EntityTypes = db.BIAssetTypes
                                        .Where(x => customAttributeType.EntityTypes.Contains(x.Id))
                                        .ToList(),
                SourceSystemId = sourceSystem.Id
            };

            db.CustomAttributeTypes.Add(result);
            await db.SaveChangesAsync();

            return Ok();
        }
        /// <summary>
        /// Both sides are lowered, so "Owner" and "OWNER" collide; the check spans all source
        /// systems, not only the internal one.
        /// </summary>
        private async Task<bool> AnyCustomAttributesWithSameName(CustomAttributeTypeDto customAttributeType)
        {
            var result = await db
                .CustomAttributeTypes
                .AnyAsync(x => x.Name.ToLower() == customAttributeType.Name.ToLower());

            return result;
        }
    }
}
