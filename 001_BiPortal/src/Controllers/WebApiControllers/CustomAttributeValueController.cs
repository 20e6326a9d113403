/*
 * Web API endpoints for custom attribute values: paged lists and counts of distinct values for
 * slicer filters, two ways to write values, and a read of the values tied to one asset. Each read
 * query starts from custom attribute types linked to the requested entity type. It flattens them
 * to their attribute rows, keeps rows of the requested attribute type whose owning entity has that
 * entity type, and projects the Value strings. The guid search paths first turn a name fragment
 * into directory user or group object ids, then match stored values against those ids as strings.
 * Writes save through the controller's db context, then start a DatabaseTask that refreshes search
 * results for the touched entities.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using BiPortal.Classes.DataGlossary;
using BiPortal.Classes.DirectoryServices;
using BiPortal.Classes.Search;
using BiPortal.Classes.Utils;
using BiPortal.Models.DTOs;
using BiPortal.Models.Entities;
using BiPortal.Models.Enums;
using BiPortal.Models.Extensions;

namespace BiPortal.Controllers.WebApiControllers
{
    /// <summary>
    /// Routes are declared per action, so the paths below are the full public URLs. The list
    /// endpoints and the count endpoints are meant to be used in pairs with the same filters.
    /// </summary>
    public class CustomAttributeValueController : BaseController
    {
        [HttpGet]
        [Route("api/customAttributes/getSlicerValues")]
        [BipAuthorize(AllowedRoles = RoleTypes.GlossaryReader)]
        public async Task<IHttpActionResult> GetSlicerValues()
        {
            var queriedValues = Request.GetQueryNameValuePairs();

            // Every parameter goes through int.Parse, so a missing or non-numeric value throws
            // instead of falling back to a default. Pages are zero-based: with pageNumber 2 and
            // pageSize 20, skipCount is 40 and the call returns distinct values 41 to 60.
            int pageSize = int.Parse(Request.GetQueryValue("pageSize"));
            int pageNumber = int.Parse(Request.GetQueryValue("pageNumber"));
            int skipCount = pageNumber * pageSize;
            var entityTypeId = int.Parse(Request.GetQueryValue("entityTypeId"));
            var customAttributeTypeId = int.Parse(Request.GetQueryValue("customAttributeTypeId"));

            // Distinct comes before OrderBy, so paging runs over unique values sorted by text.
            // Entity Framework needs that ordering before Skip can be translated to SQL.
            var customAttributes = await db.CustomAttributeTypes.Include("EntityTypes").Include("CustomAttributes")
                .Where(customAttributeType => customAttributeType.EntityTypes.Any(x => x.Id == entityTypeId))
                .SelectMany(x => x.CustomAttributes).Where(x => x.CustomAttributeTypeId == customAttributeTypeId && x.Entity.EntityTypeId == entityTypeId)
                .Select(x => x.Value).Distinct().OrderBy(x => x).Skip(skipCount).Take(pageSize).ToListAsync();

            return Ok(customAttributes);
        }
        
        [HttpGet]
        [Route("api/customAttributes/searchSlicerValues")]
        [BipAuthorize(AllowedRoles = RoleTypes.GlossaryReader)]
        public async Task<IHttpActionResult> SearchSlicerValues()
        {
            int pageSize = int.Parse(Request.GetQueryValue("pageSize"));
            int pageNumber = int.Parse(Request.GetQueryValue("pageNumber"));
            int skipCount = pageNumber * pageSize;
            var entityTypeId = int.Parse(Request.GetQueryValue("entityTypeId"));
            var customAttributeTypeId = int.Parse(Request.GetQueryValue("customAttributeTypeId"));
            // The match is a substring Contains, translated to a SQL LIKE. Whether it is
            // case-sensitive therefore depends on the database collation.
            var searchValue = Request.GetQueryValue("search");

            var customAttributes = await db.CustomAttributeTypes.Include("EntityTypes").Include("CustomAttributes")
                .Where(customAttributeType => customAttributeType.EntityTypes.Any(x => x.Id == entityTypeId))
                .SelectMany(x => x.CustomAttributes).Where(x => x.CustomAttributeTypeId == customAttributeTypeId && x.Entity.EntityTypeId == entityTypeId).Where(v => v.Value.Contains(searchValue))
                .Select(x => x.Value).Distinct().OrderBy(x => x).Skip(skipCount).Take(pageSize).ToListAsync();

            return Ok(customAttributes);
        }
        
        [HttpGet]
        [Route("api/customAttributes/searchSlicerGuidValues")]
        [BipAuthorize(AllowedRoles = RoleTypes.GlossaryReader)]
        public async Task<IHttpActionResult> SearchSlicerGuidValues()
        {
            int pageSize = int.Parse(Request.GetQueryValue("pageSize"));
            int pageNumber = int.Parse(Request.GetQueryValue("pageNumber"));
            int skipCount = pageNumber * pageSize;
            var entityTypeId = int.Parse(Request.GetQueryValue("entityTypeId"));
            var customAttributeTypeId = int.Parse(Request.GetQueryValue("customAttributeTypeId"));
            var searchValue = Request.GetQueryValue("search");
            var attributeType = Request.GetQueryValue("attributeType");

            // The directory lookup runs before the database query because it cannot be part of the
            // SQL. The resulting id list is sent to the query as an IN list. An attributeType that
            // GetObjectIds does not recognise yields no ids, so the response is an empty list.
            var objectIds = await GetObjectIds(searchValue, attributeType);

            var customAttributes = await db.CustomAttributeTypes.Include("EntityTypes").Include("CustomAttributes")
                .Where(customAttributeType => customAttributeType.EntityTypes.Any(x => x.Id == entityTypeId))
                .SelectMany(x => x.CustomAttributes).Where(x => x.CustomAttributeTypeId == customAttributeTypeId && x.Entity.EntityTypeId == entityTypeId).Where(v => objectIds.Contains(v.Value))
                .Select(x => x.Value).Distinct().OrderBy(x => x).Skip(skipCount).Take(pageSize).ToListAsync();

            return Ok(customAttributes);
        }
        
        [HttpPost]
        [Route("api/customAttributes/getSlicerCount")]
        [BipAuthorize(AllowedRoles = RoleTypes.GlossaryReader)]
        public async Task<IHttpActionResult> GetSlicerCount(CustomAttributeSlicer customAttributeSlicer)
        {
            // Counts the distinct values under the same filter as GetSlicerValues, without paging,
            // so the client can work out how many pages exist. The filter values come from the
            // POST body, not the query string.
            var result = await db.CustomAttributeTypes.Include("EntityTypes").Include("CustomAttributes")
                .Where(customAttributeType => customAttributeType.EntityTypes.Any(x => x.Id == customAttributeSlicer.EntityTypeId))
                .SelectMany(x => x.CustomAttributes)
                .Where(x => x.CustomAttributeTypeId == customAttributeSlicer.CustomAttributeTypeId && x.Entity.EntityTypeId == customAttributeSlicer.EntityTypeId)
                .Select(x => x.Value).Distinct().CountAsync();

            return Ok(result);
        }
        
        [HttpPost]
        [Route("api/customAttributes/getSearchGuidSlicerCount")]
        [BipAuthorize(AllowedRoles = RoleTypes.GlossaryReader)]
        public async Task<IHttpActionResult> GetSearchGuidSlicerCount(CustomAttributeSlicer customAttributeSlicer)
        {
            // Unlike GetObjectIds, this always searches both groups and users, whatever kind of
            // attribute is being counted. Its count can therefore differ from what
            // SearchSlicerGuidValues pages through for "Person" or "Group".
            var actions = DirectoryServicesFactory.GetActions();
            var groupsResult = await actions.GetGroupsByNameFragment(customAttributeSlicer.SearchValue);
            var usersResult = await actions.GetUsersByNameFragment(customAttributeSlicer.SearchValue);

            // Object ids become strings because attribute values are stored as text and are
            // compared by exact string equality.
            var objectIds = groupsResult.Union(usersResult).Select(x => x.ObjectId.ToString()).ToList();

            var result = await db.CustomAttributeTypes.Include("EntityTypes").Include("CustomAttributes")
                .Where(customAttributeType => customAttributeType.EntityTypes.Any(x => x.Id == customAttributeSlicer.EntityTypeId))
                .SelectMany(x => x.CustomAttributes)
                .Where(x => x.CustomAttributeTypeId == customAttributeSlicer.CustomAttributeTypeId && x.Entity.EntityTypeId == customAttributeSlicer.EntityTypeId).Where(v => objectIds.Contains(v.Value))
                .Select(x => x.Value).Distinct().CountAsync();

            return Ok(result);
        }
        
        [HttpPost]
        [Route("api/customAttributes/getSearchSlicerCount")]
        [BipAuthorize(AllowedRoles = RoleTypes.GlossaryReader)]
        public async Task<IHttpActionResult> GetSearchSlicerCount(CustomAttributeSlicer customAttributeSlicer)
        {
            var result = await db.CustomAttributeTypes.Include("EntityTypes").Include("CustomAttributes")
                .Where(customAttributeType => customAttributeType.EntityTypes.Any(x => x.Id == customAttributeSlicer.EntityTypeId))
                .SelectMany(x => x.CustomAttributes)
                .Where(x => x.CustomAttributeTypeId == customAttributeSlicer.CustomAttributeTypeId && x.Entity.EntityTypeId == customAttributeSlicer.EntityTypeId).Where(v => v.Value.Contains(customAttributeSlicer.SearchValue))
                .Select(x => x.Value).Distinct().CountAsync();
            return Ok(result);
        }
        
        [HttpPut]
        [Route("api/customAttributes/update/singleCustomAttributes")]
        [ResponseType(typeof (void))]
        [RequireStandardNode]
        [BipAuthorize(AllowedRoles = RoleTypes.Publisher | RoleTypes.Administrator | RoleTypes.GlossarySteward)]
        public async Task<IHttpActionResult> UpdateSingleCustomAttributes(CustomAttributeDto[] customAttributeDtos)
        {
            // An invalid body is rejected before any lookup or change is made.
            if (!ModelState.IsValid) return BadRequest(ModelState);

            // Entity ids are captured up front so the search refresh after saving covers every
            // entity named in the request. This includes entities whose value was only removed.
            var relatedEntitiesIds = customAttributeDtos.Select(val => val.EntityId).ToList();
            
            // Get the internal source system
            var sourceSystem = db.SourceSystems.FirstOrDefault(x => x.Type == ConnectorTypes.Internal.ToString());
            // New rows must carry a source system, and they are tagged as coming from the internal
            // one. If no internal source system exists, nothing is changed.
            if (sourceSystem == null)
            {
                return BadRequest("Update failed.Source system Id not found");
            }

            // Update each fields associated with the CustomAttributeConfig
            var defaultValue = Guid.Empty.ToString();

            // Each DTO is matched by its Id. With no existing row, a non-empty value that is not
            // the empty Guid string is inserted. With an existing row, an empty string or the
            // empty Guid deletes the row, and any other value overwrites it. The empty Guid counts
            // as a cleared value, for example an unset person picker.
            foreach (var customAttributeDto in customAttributeDtos)
            {
                var existingCustomAttribute = db.CustomAttributes.FirstOrDefault(x => x.Id == customAttributeDto.Id);
                if (existingCustomAttribute == null)
                {
                    if (customAttributeDto.Value != string.Empty && customAttributeDto.Value != defaultValue)
                    {
                        var customAttribute = new CustomAttribute
                        {
                            EntityId = customAttributeDto.EntityId,
                            CustomAttributeTypeId = customAttributeDto.CustomAttributeTypeId,
                            Value = customAttributeDto.Value,
                            SourceSystemId = sourceSystem.Id,
                            SourceItemId = string.Empty
                        };
                        db.CustomAttributes.Add(customAttribute);
                    }
                }
                else
                {
                    if (customAttributeDto.Value == string.Empty || customAttributeDto.Value == defaultValue)
                    {
                        db.CustomAttributes.Remove(existingCustomAttribute);
                    }
                    else
                    {
                        existingCustomAttribute.Value = customAttributeDto.Value;
                    }
                }
            }

            // One SaveChangesAsync commits all the adds, removes and edits of the loop together.
            await db.SaveChangesAsync();

            // RunAsync is not awaited, so the 204 response goes out before the search results are
            // rebuilt. The lambda uses the context that DatabaseTask hands it rather than the
            // request's db.
            new DatabaseTask(async context => 
            { await new EntitySearchResultBuilder()
                .WithDbContext(context)
                .WithEntityIds(relatedEntitiesIds)
                .AddOrUpdateAsync(); }).RunAsync();
            
            return StatusCode(HttpStatusCode.NoContent);
        }
        
        [HttpPut]
        [Route("api/customAttributes/update/multiCustomAttributes")]
        [ResponseType(typeof (void))]
        [RequireStandardNode]
        [BipAuthorize(AllowedRoles = RoleTypes.Publisher | RoleTypes.Administrator | RoleTypes.GlossarySteward)]
        public async Task<IHttpActionResult> UpdateMultiCustomAttributes(CustomAttributeDto[] customAttributeDtos)
        {
            if (!ModelState.IsValid) return BadRequest(ModelState);
            
            var relatedEntityIds = customAttributeDtos.Select(val => val.EntityId).ToList();
            
            // Get the internal source system
            var sourceSystem = db.SourceSystems.FirstOrDefault(x => x.Type == ConnectorTypes.Internal.ToString());
            if (sourceSystem == null)
            {
                return BadRequest("Update failed. Source system Id not found");
            }
            
            // The first pass schedules removal of every stored row for each entity and
            // attribute-type pair in the request, whatever its Id. The request then fully replaces
            // those values.
            foreach (var customAttribute in customAttributeDtos)
            {
                var matchingCustomAttributes = db.CustomAttributes.Where(x => x.EntityId == customAttribute.EntityId && x.CustomAttributeTypeId == customAttribute.CustomAttributeTypeId).ToList();
                // Update each fields associated with the CustomAttributeConfig
                if (matchingCustomAttributes.Any()) {
                    db.CustomAttributes.RemoveRange(matchingCustomAttributes);
                }
            }
            
            // The second pass adds one row per DTO with a non-empty value. DTOs for entity 5, type
            // 3 with values "A" and "B" leave exactly two rows, A and B, for that pair. Unlike the
            // single update, the empty Guid string is stored here.
            foreach (var customAttribute in customAttributeDtos)
            {
                // An empty value only takes part in the clearing. A pair whose DTOs are all empty
                // ends with no rows.
                if (customAttribute.Value != string.Empty)
                {
                    var customAttributeValue = new CustomAttribute
                    {
                        EntityId = customAttribute.EntityId,
                        CustomAttributeTypeId = customAttribute.CustomAttributeTypeId,
                        Value = customAttribute.Value,
                        SourceSystemId = sourceSystem.Id,
                        SourceItemId = string.Empty
                    };
                    db.CustomAttributes.Add(customAttributeValue);
                }
            }

            // The removals and additions are saved in one call, so a pair is never left half
            // replaced by this method.
            await db.SaveChangesAsync();

            new DatabaseTask(async context => 
            { await new EntitySearchResultBuilder()
                .WithDbContext(context)
                .WithEntityIds(relatedEntityIds)
                .AddOrUpdateAsync(); }).RunAsync();
            
            return StatusCode(HttpStatusCode.NoContent);
        }
        
        [HttpPost]
        [Route("api/customAttributes/getAssetCustomAttributes")]
        [BipAuthorize(AllowedRoles = RoleTypes.Consumer)]
        public async Task<IHttpActionResult> GetCustomAttributeById(AssetCustomAttributeDto assetCustomAttributeDto)
        {
            // Returns every attribute row, across all types linked to the given entity type, whose
            // owning entity is associated with the asset. The asset is matched by comparing
            // AssociatedObjectId with AssetId as a string. Unlike the slicer queries, it does not
            // check the owning entity's own EntityTypeId.
            var customAttributes = await db.CustomAttributeTypes.Include("EntityTypes").Include("CustomAttributes")
                .Where(customAttributeType => customAttributeType.EntityTypes.Any(x => x.Id == assetCustomAttributeDto.EntityTypeId))
                .SelectMany(x => x.CustomAttributes).Where(x => 
                    x.Entity.AssociationType == EntityAssociationType.Asset &&
                    x.Entity.AssociatedObjectId == assetCustomAttributeDto.AssetId.ToString())
                    .Select(z => new CustomAttributeDto
                    {
                        Id = z.Id,
                        EntityId = z.EntityId,
                        CustomAttributeTypeId = z.CustomAttributeTypeId,
                        Value = z.Value
                    }).ToListAsync();
            
            return Ok(customAttributes);
        }
        
        /// <summary>
        /// Maps an attribute kind to directory object ids as strings. "Person" searches users,
        /// "Group" searches groups, and "Person-Group" searches both and unions the results. Any
        /// other value returns an empty list.
        /// </summary>
        private static async Task<List<string>> GetObjectIds(string searchValue, string attributeType)
        {
            var actions = DirectoryServicesFactory.GetActions();
            var usersResult = new List<UserOrGroup>();
            var groupsResult = new List<UserOrGroup>();
            var objectIds = new List<string>();
            
            if (attributeType == "Person")
            {
                usersResult = await actions.GetUsersByNameFragment(searchValue);
                objectIds = usersResult.Select(x => x.ObjectId.ToString()).ToList();
            }
            else
            {
                if (attributeType == "Group")
                {
                    groupsResult = await actions.GetGroupsByNameFragment(searchValue);
                    objectIds = groupsResult.Select(x => x.ObjectId.ToString()).ToList();
                }
                else
                {
                    if (attributeType == "Person-Group")
                    {
                        groupsResult = await actions.GetGroupsByNameFragment(searchValue);
                        usersResult = await actions.GetUsersByNameFragment(searchValue);
                        objectIds = groupsResult.Union(usersResult).Select(x => x.ObjectId.ToString()).ToList();
                    }
                }
            }

            return objectIds;
        }
    }
    
}
