/*
 * Administrator actions for database search: one reports the search status, the other builds the
 * search data and runs three SQL setup commands. Setup awaits each step before the next, first
 * rebuilding asset and entity search results, then running the catalog, index and enable commands
 * in that order.
 */
using BiPortal.Classes.Search;
using BiPortal.Classes.Utils;
using BiPortal.Models.DTOs;
using BiPortal.Models.Enums;
using Microsoft.AspNet.OData;
using System;
using System.ComponentModel.DataAnnotations;
using System.Data.Entity;
using System.Data.Entity.SqlServer;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;

namespace BiPortal.Controllers.WebApiControllers
{
    [BipAuthorize(AllowedRoles = RoleTypes.Administrator)]
    public class SearchSettingsController : BaseController
    {

        [Route("api/searchsettings/status")]
        [HttpGet]
        public async Task<IHttpActionResult> GetStatus()
        {
            // SqlQuery maps the result columns onto SearchStatus, and SingleAsync throws unless
            // the query yields exactly one row.
            SearchStatus result = await db.Database.SqlQuery<SearchStatus>(SearchCommands.CheckSearchStatus).SingleAsync();
            return Ok(result);
        }

        [HttpPost]
        [Route(template: "api/searchsettings/setup")]
        public async Task<IHttpActionResult> Setup()
        {
            // Both search result rebuilds finish before any SQL command below is sent.
            await AssetSearchResult.BackgroundBulkUpdateResults();
            await EntitySearchResultBuilder.BulkUpdateSearchResults();
            // DoNotEnsureTransaction keeps EF6 from wrapping the command in a transaction of its
            // own, which it otherwise does by default for ExecuteSqlCommand.
            await db.Database.ExecuteSqlCommandAsync(TransactionalBehavior.DoNotEnsureTransaction, sql: SearchCommands.CreateCatalog);
            await db.Database.ExecuteSqlCommandAsync(TransactionalBehavior.DoNotEnsureTransaction, sql: SearchCommands.CreateIndex);
            await db.Database.ExecuteSqlCommandAsync(TransactionalBehavior.DoNotEnsureTransaction, sql: SearchCommands.EnableIndex);
            return Ok();
        }





    }
}
