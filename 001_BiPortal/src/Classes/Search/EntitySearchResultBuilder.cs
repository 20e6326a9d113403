/*
 * Turns Entity rows into SearchResult records whose Data holds a JSON EntitySearchDataModel, and
 * writes them to the SearchResults table. The builder is configured through With methods, each of
 * which returns a new instance. BuildAsync loads the entities with their custom attributes and
 * asset type and projects them. AddOrUpdateAsync calls BuildAsync, then overwrites matching rows
 * or inserts new ones. BulkUpdateSearchResults sends every entity through that same path in pages
 * of 250.
 */
using BiPortal.Models;
using BiPortal.Models.Entities;
using BiPortal.Models.Enums;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using BiPortal.Classes.Utils;

namespace BiPortal.Classes.Search
{
    public class EntitySearchResultBuilder
    {
        private readonly BiPortalDbContext dbContext;
        private readonly IEnumerable<int> entityIds;

        /// <summary>
        /// Not readonly because BuildAsync replaces it with an Id filter when entityIds is set.
        /// </summary>
        private IQueryable<Entity> entityQuery;

        internal EntitySearchResultBuilder(BiPortalDbContext dbContext, IQueryable<Entity> entityQuery, IEnumerable<int> entityIds)
        {
            this.dbContext = dbContext;
            this.entityQuery = entityQuery;
            this.entityIds = entityIds;
        }

        public EntitySearchResultBuilder() : this(null, null, null)
        {

        }

        public EntitySearchResultBuilder WithDbContext(BiPortalDbContext dbContext) =>
            new EntitySearchResultBuilder(dbContext, entityQuery, entityIds);

        public EntitySearchResultBuilder WithEntityQuery(IQueryable<Entity> entityQuery) =>
            new EntitySearchResultBuilder(dbContext, entityQuery, entityIds);

        public EntitySearchResultBuilder WithEntityIds(IEnumerable<int> entityIds) =>
            new EntitySearchResultBuilder(dbContext, entityQuery, entityIds);

        public async Task<IEnumerable<SearchResult>> BuildAsync()
        {
            // Without a supplied context, a new one is created here, and this method does not
            // dispose it.
            var context = dbContext ?? new BiPortalDbContext();

            // entityIds takes precedence over any query given through WithEntityQuery.
            if (entityIds != null)
            {
                entityQuery = context.Entity.Where(entity => entityIds.Contains(entity.Id));
            }

            if (entityQuery == null)
            {
                throw new Exception("`WithEntityQuery` was not called on this builder.");
            }

            var query = entityQuery
                .Include("CustomAttributes.CustomAttributeType")
                .Include("BIAssetType");

            var entities = await query.ToListAsync();
            // The projection is deferred, so each enumeration of the returned sequence creates new
            // SearchResult objects.
            return entities.Select(entity => new SearchResult()
            {
                SourceId = entity.Id.ToString(),
                SourceType = SearchResultType.Entity.ToString(),
                Data = JsonConvert.SerializeObject(new EntitySearchDataModel(entity))
            });
        }

        public async Task<IEnumerable<SearchResult>> AddOrUpdateAsync()
        {
            try
            {
                var result = await BuildAsync();
                // When no context was supplied, this is a different context from the one
                // BuildAsync created.
                var context = dbContext ?? new BiPortalDbContext();

                var searchResultType = SearchResultType.Entity.ToString();
                // EF translates Contains over these IDs into an IN list. Combined with the Entity
                // source type, this means only rows that are already stored for these entities are
                // loaded.
                var existingSourceIds = result.Select(search => search.SourceId);

                var existingEntities = await context.SearchResults
                    .Where(search => search.SourceType == searchResultType && existingSourceIds.Contains(search.SourceId))
                    .ToListAsync();

                foreach (var search in result)
                {
                    var relatedEntity = existingEntities.FirstOrDefault(ent => ent.SourceId == search.SourceId);

                    if (relatedEntity != null)
                    {
                        relatedEntity.Data = search.Data;
                    }
                    else
                    {
                        context.SearchResults.Add(search);
                    }
                }

                await context.SaveChangesAsync();

                return result;
            }
            catch (Exception ex)
            {
                // Any failure, including the missing-query exception from BuildAsync, is rethrown
                // with the original exception as the inner exception.
                throw new Exception("Entity search building failed.", ex);
            }
        }

        public static Task BulkUpdateSearchResults()
        {
            // The lambda receives its context from DatabaseTask, and the returned Task comes from
            // RunAsync.
            return new DatabaseTask(async context =>
            {
                // Ordering by Id gives Skip and Take a stable page order.
                var baseQuery = context.Entity
                    .Include(entity => entity.BIAssetType)
                    .Include(entity => entity.CustomAttributes)
                    .OrderBy(entity => entity.Id);

                var currentPage = 0;
                var hasRows = false;

                do
                {
                    var query = baseQuery.Skip(currentPage * 250).Take(250);
                    await new EntitySearchResultBuilder()
                        .WithDbContext(context)
                        .WithEntityQuery(query)
                        .AddOrUpdateAsync();

                    // Any checks the page just processed, so the loop ends after one empty page.
                    // With 600 entities, pages 0, 1 and 2 hold 250, 250 and 100 rows, page 3 is
                    // empty, and the loop stops there.
                    hasRows = query.Any();
                    currentPage++;

                }while (hasRows);

            }).RunAsync();
        }
    }
}
