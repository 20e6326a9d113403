using BiPortal.Models.Entities;
using BiPortal.Models.Enums;
using BiPortal.Models.Queries;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;

namespace BiPortal.Models.Extensions
{
    public static class DbSetExtensions
    {
        /// <summary>
        /// Deletes links whose Entity_Id side belongs to the source system.
        /// </summary>
        const string REMOVE_ENTITY_TARGET_RELATIONSHIPS = @"DELETE ee
                                                                    FROM EntityEntity ee
                                                                    LEFT JOIN Entity e
	                                                                    ON ee.Entity_Id = e.Id
                                                                    WHERE e.SourceSystemId = {0}";
        /// <summary>
        /// Deletes links whose Entity_Id1 side belongs to the source system, so the two queries
        /// together remove links in both directions.
        /// </summary>
        const string REMOVE_ENTITY_SOURCE_RELATIONSHIPS = @"DELETE ee
                                                                    FROM EntityEntity ee
                                                                    LEFT JOIN Entity e
	                                                                    ON ee.Entity_Id1 = e.Id
                                                                    WHERE e.SourceSystemId = {0}";
        private const string REMOVE_ENTITY_RELATIONSHIPS_QUERY = "DELETE FROM [EntityEntity] WHERE [Entity_Id] IN {0} OR [Entity_Id1] IN {0}";

        public static async Task DeleteEntityRelsForSourceSystemAsync(this BiPortalDbContext dbContext, int sourceSystemId)
        {
            // {0} is sent as a SQL parameter here, not spliced into the command text.
            await dbContext.Database.ExecuteSqlCommandAsync(REMOVE_ENTITY_SOURCE_RELATIONSHIPS, sourceSystemId);
            await dbContext.Database.ExecuteSqlCommandAsync(REMOVE_ENTITY_TARGET_RELATIONSHIPS, sourceSystemId);
        }

        public static async Task<int> DeleteEntityRelationshipsAsync(this BiPortalDbContext dbContext, IEnumerable<int> entitiesToDelete)
        {
            // Returns early on an empty list because "IN ()" is invalid SQL.
            if (!entitiesToDelete.Any()) return 0;
            // The ids are written straight into the SQL text, e.g. [4,7] becomes "('4','7')",
            // which is used for both IN clauses.
            var deleteStatement = string.Format(REMOVE_ENTITY_RELATIONSHIPS_QUERY, FormatAsTuple(entitiesToDelete));
            return await dbContext.Database.ExecuteSqlCommandAsync(deleteStatement);
        }

        public static IQueryable<Entity> WhereIsPublished(this IQueryable<Entity> entities)
        {
            return entities.Where(entity => entity.IsPublished == true);
        }

        public static Task<SourceSystem> GetInternalSourceSystemAsync(this IQueryable<SourceSystem> sourceSystems)
        {
            // Throws if no source system of the internal type exists.
            return sourceSystems.FirstAsync(sourceSystem => sourceSystem.Type == ConnectorTypes.Internal.ToString());
        }

        /// <summary>
        /// Uses a <see cref="PaginatedQueryBuilder{TEntity}"/> to map a dbset to a paginated query.
        /// Paginated queries are useful for breaking up querightring datastore, particularly when the client does not need to receive all the results at once.
        /// Commonly found in API functions where large amounts of data is returned, see link for more details.
        /// Typically this is useful becuase the execution of a linq statement against an IQueryable effectively appends the query string to the final SQL statement which is executed.
        /// </summary>
        /// <typeparam name="T">The dbset type</typeparam>
        /// <param name="dbset">The dbset datasource to create the query from</param>
        /// <returns>A query builder to construct the paginated query with</returns>
        /// <see cref="https://entityframework.net/improve-ef-performance"/>
        public static PaginatedQueryBuilder<T> GetPaginatedQueryBuilder<T>(this DbSet<T> dbset) where T : class
        {
            return new PaginatedQueryBuilder<T>()
                .WithSourceQuery(dbset);
        }

        /// <summary>
        /// Coverts a <see cref="IEnumerable{entityType}"/> into an array_like string where elements are 'TO_STRING' using a simple string.Format
        /// </summary>
        /// <param name="values">The collection of elements</param>
        private static string FormatAsTuple<T>(IEnumerable<T> values)
        {
            // Example: [1,2] gives "('1','2')".
            return "(" + string.Join(",", values.Select(val => string.Format("'{0}'", val))) + ")";
        }
    }
}
