/*
 * Supplies the shared plumbing for bridge controllers: a database context per controller instance,
 * the page number read from the query string, and a helper that turns an ordered query into a
 * fixed-size page with paging metadata. Derived endpoints pass their own ordered queries into
 * CreatePayloadAsync.
 */
using BiPortal.Classes.Connectors.Ebip.Models;
using BiPortal.Models;
using System;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using BiPortal.Models.Interfaces;

namespace BiPortal.Controllers.BridgeControllers
{
    public abstract class BaseBridgeController : ApiController
    {
        protected const int PAGE_SIZE = 1000;
        protected readonly BiPortalDbContext dbContext;

        public BaseBridgeController()
        {
            dbContext = new BiPortalDbContext();
        }

        protected int PageNumber
        {
            get
            {
                // A missing or non-numeric PageNumber falls back to 1, only the first value
                // counts, and any parsed integer is used as is.
                int pageNumber = 1;

                string[] PageNumberValues = HttpContext.Current.Request.QueryString.GetValues("PageNumber");
                int parsedPageNumber;
                if (PageNumberValues != null && PageNumberValues.Length > 0 && int.TryParse(PageNumberValues[0], out parsedPageNumber))
                {
                    pageNumber = parsedPageNumber;
                }

                return pageNumber;
            }
        }

        protected async Task<BiPortalBridgePayload<TEntity>> CreatePayloadAsync<TEntity>(IOrderedQueryable<TEntity> query, int pageNumber)
        {
            // Page 3, for example, skips 2000 rows and takes the next 1000.
            var results = await query.Skip((pageNumber - 1) * PAGE_SIZE).Take(PAGE_SIZE).ToListAsync();
            return new BiPortalBridgePayload<TEntity>
            {
                IsLastPage = results.Count < PAGE_SIZE,
                Results = results,
                PageNumber = pageNumber,
                PageSize = PAGE_SIZE
            };
        }

        protected async Task<IHttpActionResult> CreateStandardSourcedRecordResponse<TEntity>() where TEntity : class, ISourcedRecord
        {
            var payload = await CreatePayloadAsync(dbContext.Set<TEntity>().OrderBy(ent => ent.Id), PageNumber);
            return Ok(payload);
        }

        public new void Dispose()
        {
            base.Dispose();
            dbContext.Dispose();
        }
    }
}
