using BiPortal.Classes.Queries;
using BiPortal.Models.Extensions;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace BiPortal.Models.Queries
{
    /// <summary>
    /// Creates a builder instance that allows for parsing of a HTTPRequest that contains pagination, filtering, searching etc. information and maps it to a domain specific linq query
    /// </summary>
    /// <typeparam name="TEntity"></typeparam>
    public class PaginatedQueryBuilder<TEntity> where TEntity : class
    {
        /// <summary>
        /// Use static constants for QueryString key names so we can grep for these in the codebase
        /// </summary>
        public static class QueryKeys
        {
            public const string PageNumber = "PageNumber";
            public const string PageSize = "PageSize";
            public const string Offset = "Offset";
        }

        private readonly IQueryable<TEntity> query;
        private readonly int pageNumber;
        private readonly int pageSize;
        private readonly IDictionary<string, Func<TEntity, bool>> filters;
        private readonly int offset;

        /// <summary>
        /// The default PaginatedQueryBuilder contructor is used to configure the base IQueryable to make the paginated results from
        /// Normally this query will represent all TEntities in the DB by default, however, the base query can be scoped by using other 'With...' methods
        /// This default query can be scoped by using the DbContext object and a DbSet
        /// </summary>
        public PaginatedQueryBuilder() : this(null, 0, 0, new Dictionary<string, Func<TEntity, bool>>(StringComparer.InvariantCultureIgnoreCase), 0) { }

        /// <summary>
        /// All of the values in this constructor are centrilised into a single spot, with attached validation applied
        /// The goal with this constructor is to become and interface that's made visible to the systemme as an internal method, that can be used in all other 'With...' methods
        /// </summary>
        /// <param name="query"></param>
        /// <param name="pageNumber"></param>
        /// <param name="pageSize"></param>
        /// <param name="offset"></param>
        /// <param name="filters"></param>
        private PaginatedQueryBuilder(IQueryable<TEntity> query, int pageNumber, int pageSize, IDictionary<string, Func<TEntity, bool>> filters, int offset = 0)
        {
            this.query = query;
            this.pageNumber = pageNumber;
            this.pageSize = pageSize;
            this.filters = filters;
            this.offset = offset;
        }

        /// <summary>
        /// There's not really a great way to work around this dependancy given our current codebase.
        /// However, this builder does require that a DbContext instance be passed into it to ensure that the initial linq query that will be applied (without any filters) is configured with the correct context
        /// IMPORTANT: This method configures the base query all other query methods use: It scopes the query to DB entities of this TEntity type
        /// </summary>
        /// <param name="dbContext"></param>
        /// <returns></returns>
        public PaginatedQueryBuilder<TEntity> WithContext(BiPortalDbContext dbContext)
        {
            // Passes no offset, so the offset resets to zero; call WithRequest after this method
            // to keep a requested offset.
            return new PaginatedQueryBuilder<TEntity>(dbContext.Set<TEntity>(), pageNumber, pageSize, filters);
        }


        /// <summary>
        /// Sets the base query source to the value given in 'sourcequery'
        /// </summary>
        /// <param name="sourceQuery"></param>
        /// <returns></returns>
        public PaginatedQueryBuilder<TEntity> WithSourceQuery(IQueryable<TEntity> sourceQuery)
        {
            // Like WithContext, this drops any offset already parsed, so set the source before
            // applying the request.
            return new PaginatedQueryBuilder<TEntity>(sourceQuery, pageNumber, pageSize, filters);
        }

        /// <summary>
        /// Registers a filter under the given query key. Each key may only be registered once
        /// </summary>
        /// <param name="queryKey"></param>
        /// <param name="filter"></param>
        /// <returns></returns>
        public PaginatedQueryBuilder<TEntity> WithFilter(string queryKey, Func<TEntity, bool> filter)
        {
            // The filters dictionary is shared by every builder in the chain, so a key added here
            // is seen by earlier instances too; keys compare case-insensitively.
            if (filters.ContainsKey(queryKey))
            {
                throw new Exception("Filter with key '" + queryKey + "' has already been registered.");
            }

            filters.Add(queryKey, filter);

            // Keeps the current offset.
            return new PaginatedQueryBuilder<TEntity>(query, pageNumber, pageSize, filters, offset);
        }


        /// <summary>
        /// Requires that the PaginatedQueryBuilder has been provided the correct properties. Anything missing will throw an exception
        /// Note: In order to make swagger generate docs for this, our API endpoints should not use an 'object' prop, rather they should specify this class type directly, unless there's a way to make swagger work with arbitrary types, etc.
        /// </summary>
        /// <param name="request"></param>
        /// <example>
        /// THe following query string would be valid for any TEntity endpoint:
        /// 
        ///     ?PageNumber=1&PageSize=5
        /// 
        /// </example>
        /// <returns></returns>
        public PaginatedQueryBuilder<TEntity> WithRequest(HttpRequestMessage request)
        {
            const string PageNumberKey = QueryKeys.PageNumber;
            string requestQueryValue = null;
            int parsedPageNumber;

            // PageNumber is required and must parse as an int, otherwise the whole request fails.
            if (!request.TryGetQueryValue(PageNumberKey, out requestQueryValue) || !int.TryParse(requestQueryValue, out parsedPageNumber))
            {
                throw new Exception("Invalid value provided for 'PageNumber'.");
            }

            const string PageSizeKey = QueryKeys.PageSize;
            int parsedRequestPageSize;

            // PageSize is required in the same way as PageNumber.
            if (!request.TryGetQueryValue(PageSizeKey, out requestQueryValue) || !int.TryParse(requestQueryValue, out parsedRequestPageSize))
            {
                throw new Exception("Invalid value provided for 'PageSize'.");
            }

            const string OffsetKey = QueryKeys.Offset;
            int parsedRequestOffset;
            // Offset is optional; a missing or unparsable value becomes 0.
            var parsedOffset = (request.TryGetQueryValue(OffsetKey, out requestQueryValue) && int.TryParse(requestQueryValue, out parsedRequestOffset)) ? parsedRequestOffset : 0;

            return new PaginatedQueryBuilder<TEntity>(this.query, parsedPageNumber, parsedRequestPageSize, filters, parsedOffset);
        }

        public async Task<IList<TEntity>> ToListAsync()
        {
            // Example: PageNumber 3, PageSize 10, Offset 2 skips 22 rows; a page number of 0 or
            // below gives a negative skip, which is clamped to 0.
            int skipAmount = (pageNumber - 1) * pageSize + offset;
            if (skipAmount < 0) skipAmount = 0;
            IQueryable<TEntity> resultQuery = query
                .Skip(skipAmount)
                .Take(pageSize);

            return await resultQuery.ToListAsync();
        }

        public async Task<PaginatedQueryResult<TEntity>> ToResultAsync()
        {

            // Registered filters are not applied here; both the count and the page come from the
            // base query.
            return new PaginatedQueryResult<TEntity>
            {
                CurrentPage = pageNumber,
                LastPage = (int)Math.Ceiling((decimal)(await query.CountAsync()) / pageSize),
                PageSize = pageSize,
                Results = await ToListAsync()
            };
        }
    }
}
