using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using BiPortal.Classes.DataGlossary;
using BiPortal.Classes.Utils;
using BiPortal.Models;
using BiPortal.Models.DTOs;
using BiPortal.Models.DTOs.Assets;
using BiPortal.Models.Entities;
using BiPortal.Models.Enums;
using BiPortal.Models.Extensions;
using System.Net.Http;
using Microsoft.Data.SqlClient;
using System.Linq.Expressions;
using RoleTypes = BiPortal.Models.Enums.RoleTypes;

namespace BiPortal.Controllers.WebApiControllers
{
    public class EntitiesController : BaseController
    {
        /// <summary>
        /// Parses the maxDepth from query string.
        /// Returns null if not provided or unparseable.
        /// </summary>
        private int? MaxDepth
        {
            get
            {
                int? depth = null;
                // A missing or non-integer maxDepth yields null, which is passed through to the
                // connection query unchanged.
                if (Request.TryGetQueryValue("maxDepth", out var depthStr) && int.TryParse(depthStr, out var d))
                    depth = d;
                return depth;
            }
        }

        /// <summary>
        /// Parses the ignoreDirection from query string.
        /// </summary>
        private bool IgnoreDirection
        {
            get
            {
                var ignoreDirection = false;
                // A missing or unparseable value falls back to false.
                if (Request.TryGetQueryValue("ignoreDirection", out var ignoreDirectionStr) && bool.TryParse(ignoreDirectionStr, out var b))
                    ignoreDirection = b;
                return ignoreDirection;
            }
        }
        
        /// <summary>
        /// Get base entity query with request filters and published state filter applied.
        /// </summary>
        private IQueryable<Entity> PublishedEntities => db.Entity.ApplyRequestFilters(Request).WhereIsPublished();

        /// <summary>
        /// Get the Glossary Entity ids associated with the given asset ids
        /// </summary>
        /// <param name="Ids">The asset ids</param>
        /// <returns>An enumerable list of asset id to entity id pairs</returns>
        [HttpPost]
        [Route("api/entity/getEntityIdsByAssetIds")]
        [BipAuthorize(AllowedRoles = RoleTypes.Consumer|RoleTypes.GlossaryReader)]
        public async Task<IHttpActionResult> GetEntityIdsByAssetIdsAsync(List<int> Ids)
        {
            // An empty id list returns an empty result at once, without querying the database.
            if (!Ids.Any())
                return Ok(new List<AssetToEntity>());
        
            // AssociatedObjectId is stored as a string, so the int ids are compared as their
            // string forms inside the database query.
            var stringIds = Ids.Select(x => x.ToString());
        
            var query = db.Entity.ApplyRequestFilters(Request)
                .Where(x => stringIds.Contains(x.AssociatedObjectId) && x.AssociationType == EntityAssociationType.Asset)
                .Select(x => new { x.AssociatedObjectId, x.Id });
        
            var results = await query.ToListAsync();
        
            // Map back to DTOs in memory
            var returnVal = results.Select(x => new AssetToEntity
            {
                AssetId = int.TryParse(x.AssociatedObjectId, out var assetId) ? assetId : 0,
                EntityId = x.Id
            });
        
            return Ok(returnVal);
        }

        /// <summary>
        /// Get a complete list of entities that match a certain custom attribute filter
        /// </summary>
        /// <returns>A filtered list of Entities</returns>
        [HttpPost]
        [Route("api/entity/getFilteredEntities")]
        [BipAuthorize(AllowedRoles = Models.Enums.RoleTypes.GlossaryReader)]
        public async Task<IHttpActionResult> GetFilteredEntities()
        {
            var queryCollection = Request.GetQueryNameValuePairs();
            var pageSize = int.Parse(queryCollection.First(val => val.Key == "pageSize").Value);
            // pageNumber is turned into a row offset here (page index times pageSize), and
            // CreateSlicerQuery passes it straight to Skip. Page 0 with pageSize 20 skips 0 rows;
            // page 3 skips 60.
            var rowOffset = int.Parse(queryCollection.First(val => val.Key == "pageNumber").Value) * pageSize;
            var entityTypeId = int.Parse(queryCollection.First(val => val.Key == "entityTypeId").Value);
            var query = CreateSlicerQuery(pageSize, rowOffset, entityTypeId);
            var results = await query.ToListAsync();
            return Ok(results);
        }
        /// <summary>
        /// Gets the total number of entities after the filters have been applied
        /// </summary>
        /// <returns>The filtered number of entities</returns>
        [HttpPost]
        [Route("api/entity/getFilteredEntitiesCount")]
        [BipAuthorize(AllowedRoles = Models.Enums.RoleTypes.GlossaryReader)]
        public async Task<IHttpActionResult> GetFilteredEntitiesCount()
        {
            var queryCollection = Request.GetQueryNameValuePairs();
            var entityTypeId = int.Parse(queryCollection.First(val => val.Key == "entityTypeId").Value);
            var query = PublishedEntities
                .Include(x => x.BIAssetType.CustomAttributeTypes)
                .Include("CustomAttributeTypes.CustomAttributes")
                .Where(x => x.EntityTypeId == entityTypeId).Select(x => new EntityFilterDto
                {
                    Name = x.Name,
                    Id = x.Id,
                    TypeId = x.EntityTypeId,
                    Type = x.BIAssetType.Type,
                    SubType = x.BIAssetType.SubType,
                    Icon = x.BIAssetType.Icon,
                    IconColor = x.BIAssetType.IconColor,
                    CustomAttributeTypes = x.BIAssetType.CustomAttributeTypes.Select(cat => new CustomAttributeTypeDto()
                    {
                        Id = cat.Id,
                        Name = cat.Name,
                        Description = cat.Description,
                        Type = cat.Type,
                        SubType = cat.SubType,
                        IsRequired = cat.IsRequired,
                        IsPinned = cat.IsPinned
                    }).ToList(),
                    CustomAttributes = x.CustomAttributes.Select(y => new CustomAttributeDto()
                    {
                        Id = y.Id,
                        CustomAttributeTypeId = y.CustomAttributeTypeId,
                        Value = y.Value,
                        EntityId = y.EntityId
                    })
                    .ToList(),
                });
            // The whole projection is materialised only to be counted, so every matching row and
            // its attributes are loaded.
            var results = await query.ToListAsync();
            return Ok(results.Count());
        }
        /// <summary>
        /// Get a list of entities from the filtered slicer collection
        /// </summary>
        /// <param name="customAttributeFilters">The list of custom attributefilter objects taken from the request body</param>
        /// <returns>A complete list of Entities that match the provided entityType Id</returns>
        [HttpPost]
        [Route("api/entity/getSlicerFilteredEntities")]
        [BipAuthorize(AllowedRoles = Models.Enums.RoleTypes.GlossaryReader)]
        public async Task<IHttpActionResult> GetFilteredSlicerEntities(CustomAttributeFilter[] customAttributeFilters)
        {
            var queryCollection = Request.GetQueryNameValuePairs();
            var pageSize = int.Parse(queryCollection.First(val => val.Key == "pageSize").Value);
            // The value passed on as pageNumber is a row offset, not a page index: page 2 with
            // pageSize 25 skips 50 rows. A missing key makes First throw and a non-numeric value
            // makes int.Parse throw, so both surface as server errors rather than 400 responses.
            var rowOffset = int.Parse(queryCollection.First(val => val.Key == "pageNumber").Value) * pageSize;
            var entityTypeId = int.Parse(queryCollection.First(val => val.Key == "entityTypeId").Value);

            var query = CreateSlicerQuery(pageSize, rowOffset, entityTypeId, customAttributeFilters);

            var results = await query.ToListAsync();
            return Ok(results);
        }
        /// <summary>
        /// Gets the total number of entities after the filters have been applied
        /// </summary>
        /// <returns>The filtered number of entities</returns>
        [HttpPost]
        [Route("api/entity/getSlicerFilteredEntitiesCount")]
        [BipAuthorize(AllowedRoles = RoleTypes.GlossaryReader)]
        public async Task<IHttpActionResult> GetFilteredEntitiesCount(CustomAttributeFilter[] CustomAttributeFilters)
        {
            var queryCollection = Request.GetQueryNameValuePairs();
            var entityTypeId = int.Parse(queryCollection.First(val => val.Key == "entityTypeId").Value);
            var query = PublishedEntities.Include(x => x.CustomAttributes)
                .Include(x => x.BIAssetType.CustomAttributeTypes)
                .Where(x => x.EntityTypeId == entityTypeId);
            // Applying filters
            foreach(var filter in CustomAttributeFilters)
            {
                // Same rule as the slicer list query: AND across filters, OR across the values of
                // one filter. This count has to apply filters identically to CreateSlicerQuery or
                // the count and the paged list will disagree.
                query = query.Where(entity => entity.CustomAttributes.Any(customAttribute => 
                    customAttribute.CustomAttributeTypeId == filter.Id && 
                    filter.Values.Any(filterValue => customAttribute.Value == filterValue)));
            }
            // Selecting format for usage in the slicers
            var filterDtoQuery = query.Select(x => new EntityFilterDto
            {
                Name = x.Name,
                Id = x.Id,
                TypeId = x.EntityTypeId,
                Type = x.BIAssetType.Type,
                SubType = x.BIAssetType.SubType,
                Icon = x.BIAssetType.Icon,
                IconColor = x.BIAssetType.IconColor,
                CustomAttributeTypes = x.BIAssetType.CustomAttributeTypes.Select(cat => new CustomAttributeTypeDto()
                {
                    Id = cat.Id,
                    Name = cat.Name,
                    Description = cat.Description,
                    Type = cat.Type,
                    SubType = cat.SubType,
                    IsRequired = cat.IsRequired,
                    IsPinned = cat.IsPinned
                }).ToList(),
                CustomAttributes = x.CustomAttributes.Select(y => new CustomAttributeDto()
                {
                    Id = y.Id,
                    CustomAttributeTypeId = y.CustomAttributeTypeId,
                    Value = y.Value,
                    EntityId = y.EntityId
                })
                    .ToList(),
            });
            // As above, all filtered rows are loaded and then counted in memory.
            var results = await filterDtoQuery.ToListAsync();
            return Ok(results.Count());
        }
        /// <summary>
        /// Get all connected Glossary Entities to a selected Glossary Entity
        /// </summary>
        /// <param name="id">The Related Glossary Entity id</param>
        /// <returns>An enumerable list of Glossary Entities that are connected to the selected Entity</returns>
        [HttpGet]
        [Route("api/entity/connected/{id}")]
        [BipAuthorize(AllowedRoles = RoleTypes.Consumer | RoleTypes.GlossaryReader)]
        public async Task<IHttpActionResult> GetConnectedEntities(int id)
        {
            var entity = await EntityConnectionQuery.GetEntityWithConnectionsAsync(db, id, MaxDepth, IgnoreDirection);
            return Ok(entity);
        }

        /// <summary>
        /// Get the maximum depth of all assets connected to the selected entity
        /// </summary>
        /// <param name="id">The Related Entity Id</param>
        /// <returns>The max depth</returns>
        [HttpGet]
        [Route("api/entity/maxdepth/{id}")]
        [BipAuthorize(AllowedRoles = RoleTypes.Consumer | RoleTypes.GlossaryReader)]
        public async Task<IHttpActionResult> GetMaxDepthForEntity(int id)
        {
            // int.MaxValue is passed so the depth search is not capped by any maxDepth in the
            // query string; IgnoreDirection is still taken from the request.
            var entity = await EntityConnectionQuery.GetEntityWithConnectionsAsync(db, id, int.MaxValue, IgnoreDirection);
            var maxDepth = 0;
            foreach (var e in entity)
            {
                // Depth can be negative, so its absolute value is compared; a depth of -3 counts
                // as 3. If no connections are returned, the result stays 0.
                var depth = e.Depth < 0 ? e.Depth * -1 : e.Depth;
                if (depth > maxDepth)
                    maxDepth = depth;
            }

            return Ok(maxDepth);
        }

        /// <summary>
        /// Get entities matching the full text search query
        /// </summary>
        /// <returns>A list of entities matching the search query</returns>
        [HttpGet]
        [Route("api/entity/query")]
        [BipAuthorize(AllowedRoles = Models.Enums.RoleTypes.GlossaryReader)]
        public async Task<IHttpActionResult> SearchEntities()
        {
            var queryCollection = Request.GetQueryNameValuePairs().ToList();
            var searchQuery = queryCollection.First(val => val.Key == "search").Value;
            List<int> searchIds;
            try
            {
                searchIds = await db.Database.SqlQuery<int>(
                    @"select ent.Id FROM SearchResult search
	INNER JOIN FREETEXTTABLE([SearchResult], [Data], @Search) as freeTextSearch ON search.[Id] = freeTextSearch.[Key]
	INNER JOIN Entity ent ON search.[SourceId] = ent.[Id]
    WHERE search.SourceType = 'Entity'
	ORDER BY freeTextSearch.[RANK] DESC",
                    new SqlParameter("@Search", searchQuery))
                    .ToListAsync();
            }
            catch(Exception ex)
            {
                // Rethrowing Exception if something different has happened
                var searchStatus = 
                    (await db.Database.SqlQuery<SearchStatus>(Classes.Search.SearchCommands.CheckSearchStatus).SingleAsync());
                // A search failure is reported as SearchNotConfigured only when one of the
                // full-text status flags is off; any other failure is rethrown to the caller.
                if (!searchStatus.FtcStatus || !searchStatus.FtsStatus || !searchStatus.FtiStatus ||
                    !searchStatus.FtiEnabled)
                {
                    return InternalServerError(new Exception("SearchNotConfigured"));
                }
                throw ex;
            }
            // The full-text rank order of searchIds is lost here, because the results are
            // reordered by Name below.
            var query = PublishedEntities
                .Include(x => x.Sources)
                .Include(x => x.Targets)
                .Include(x => x.BIAssetType.CustomAttributeTypes)
                .Include(x => x.CustomAttributes)
                .Where(x => searchIds.Contains(x.Id));
            // Materialised before projection, so the DTO mapping below runs in memory over the
            // included navigation collections.
            var entities = await query
                .ToListAsync();
            var results = entities.Select(x => new EntityFilterDto
            {
                Name = x.Name,
                Id = x.Id,
                TypeId = x.EntityTypeId,
                Type = x.BIAssetType.Type,
                SubType = x.BIAssetType.SubType,
                Icon = x.BIAssetType.Icon,
                IconColor = x.BIAssetType.IconColor,
                CustomAttributeTypes = x.BIAssetType.CustomAttributeTypes.Select(cat => new CustomAttributeTypeDto()
                {
                    Id = cat.Id,
                    Name = cat.Name,
                    Description = cat.Description,
                    Type = cat.Type,
                    SubType = cat.SubType,
                    IsRequired = cat.IsRequired,
                    IsPinned = cat.IsPinned
                }).ToList(),
                CustomAttributes = x.CustomAttributes.Select(y => new CustomAttributeDto()
                {
                    Id = y.Id,
                    CustomAttributeTypeId = y.CustomAttributeTypeId,
                    Value = y.Value,
                    EntityId = y.EntityId
                })
                    .ToList(),
            }).OrderBy(y => y.Name);
            return Ok(results);
            
        }

        /// <summary>
        /// Get a single entity by submitting the Id as a string parameter
        /// </summary>
        [HttpPost]
        [Route("api/entity/entityById")]
        [BipAuthorize(AllowedRoles = RoleTypes.Consumer | RoleTypes.GlossaryReader)]
        public async Task<IHttpActionResult> GetEntityById()
        {
            var queryCollection = Request.GetQueryNameValuePairs();
            // A missing entityId key or a non-numeric value throws here.
            var entityId = int.Parse(queryCollection.First(val => val.Key == "entityId").Value);

            var query = PublishedEntities.Include(x => x.CustomAttributes)
                .Include(x => x.BIAssetType.CustomAttributeTypes)
                .Where(x => x.Id == entityId);
            if (query == null) return BadRequest();

            // Formatting query results to desired return value format
            var filterDtoQuery = query.Select(x => new EntityFilterDto
            {
                Name = x.Name,
                Id = x.Id,
                TypeId = x.EntityTypeId,
                Type = x.BIAssetType.Type,
                SubType = x.BIAssetType.SubType,
                Icon = x.BIAssetType.Icon,
                IconColor = x.BIAssetType.IconColor,
                CustomAttributeTypes = x.BIAssetType.CustomAttributeTypes.Select(cat => new CustomAttributeTypeDto()
                {
                    Id = cat.Id,
                    Name = cat.Name,
                    Description = cat.Description,
                    Type = cat.Type,
                    SubType = cat.SubType,
                    IsRequired = cat.IsRequired,
                    IsPinned = cat.IsPinned
                }).ToList(),
                CustomAttributes = x.CustomAttributes.Select(y => new CustomAttributeDto()
                {
                    Id = y.Id,
                    CustomAttributeTypeId = y.CustomAttributeTypeId,
                    Value = y.Value,
                    EntityId = y.EntityId
                })
                .ToList(),
            });

            var results = await filterDtoQuery.ToListAsync();
            // First throws when no published entity has this id, so an unknown id ends in a server
            // error.
            return Ok(results.First());
        }

        /// <summary>
        /// Executes the logic needed to create a slicer query dynamically based on parameters
        /// </summary>
        /// <param name="pageSize">The number of items to be displayed in one batch</param>
        /// <param name="rowOffset">The number of rows to skip</param>
        /// <param name="entityTypeId">The slicer type to be searched on</param>
        /// <param name="customAttributeFilters">Any filters the user has applied</param>
        /// <returns>A constructed search query</returns>
        private IQueryable<EntityFilterDto> CreateSlicerQuery(int pageSize, int rowOffset, int entityTypeId,
            IEnumerable<CustomAttributeFilter> customAttributeFilters)
        {
            var query = PublishedEntities
                .Include(x => x.BIAssetType.CustomAttributeTypes)
                .Include(x => x.CustomAttributes).Where(x => x.EntityTypeId == entityTypeId);
            // Applying filters to the query if they exist
            foreach (var filter in customAttributeFilters)
            {
                // Each filter adds its own Where, so filters combine with AND across attribute
                // types, while the values inside one filter combine with OR. An entity passes only
                // if, for every filter, it has an attribute of that type whose value equals one of
                // the filter's values. A filter with an empty Values list matches nothing and
                // empties the result.
                query = query.Where(entity => entity.CustomAttributes.Any(customAttribute =>
                    customAttribute.CustomAttributeTypeId == filter.Id &&
                    filter.Values.Any(filterValue => customAttribute.Value == filterValue)));
            }
            // Selecting format for usage in the slicers
            var finalQuery = query.Select(x => new EntityFilterDto
            {
                Name = x.Name,
                Id = x.Id,
                TypeId = x.EntityTypeId,
                Type = x.BIAssetType.Type,
                SubType = x.BIAssetType.SubType,
                Icon = x.BIAssetType.Icon,
                IconColor = x.BIAssetType.IconColor,
                CustomAttributeTypes = x.BIAssetType.CustomAttributeTypes.Select(cat => new CustomAttributeTypeDto()
                {
                    Id = cat.Id,
                    Name = cat.Name,
                    Description = cat.Description,
                    Type = cat.Type,
                    SubType = cat.SubType,
                    IsRequired = cat.IsRequired,
                    IsPinned = cat.IsPinned
                }).ToList(),
                CustomAttributes = x.CustomAttributes.Select(y => new CustomAttributeDto()
                {
                    Id = y.Id,
                    CustomAttributeTypeId = y.CustomAttributeTypeId,
                    Value = y.Value,
                    EntityId = y.EntityId
                })
                    .ToList(),
            }).OrderBy(y => y.Name).Skip(rowOffset).Take(pageSize);
            // Ordering by Name must come before Skip and Take, because Entity Framework 6 rejects
            // Skip on an unordered query and paging is only stable with a fixed order.
            return finalQuery;
        }

        /// <summary>
        /// Executes the logic needed to create a slicer query dynamically based on parameters (no filters)
        /// </summary>
        /// <param name="pageSize">The number of items to be displayed in one batch</param>
        /// <param name="rowOffset">The number of rows to skip</param>
        /// <param name="entityTypeId">The slicer type to be searched on</param>
        /// <returns>A constructed search query</returns>
        private IQueryable<EntityFilterDto> CreateSlicerQuery(int pageSize, int rowOffset, int entityTypeId)
        {
            // Passing an empty filter list adds no Where clauses, giving every published entity of
            // the type.
            return CreateSlicerQuery(pageSize, rowOffset, entityTypeId, new List<CustomAttributeFilter>());
        }
    }
}
