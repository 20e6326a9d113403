/*
 * Provides term metadata to consumers. The first action lists the term sets that have terms,
 * keeping only the terms the caller's directory object ids allow, each ordered by Order. The
 * second resolves the path of a single term through TermPathResolver.
 */
using BiPortal.Classes.DirectoryServices;
using BiPortal.Classes.Utils;
using BiPortal.Models.Entities;
using BiPortal.Models.Extensions;
using System;
using System.Data.Entity;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;

namespace BiPortal.Controllers.WebApiControllers
{
    [BipAuthorize(AllowedRoles = BiPortal.Models.Enums.RoleTypes.Consumer)]
    public class MetadataConsumptionController : BaseController
    {
        // GET: api/MetadataConsumption/TermSets
        [HttpGet]
        [Route("api/MetadataConsumption/TermSets")]
        public async Task<IHttpActionResult> GetTermSets()
        {
            var objectIds = await GetObjectIds();

            var query = TermSet.AllowedTermsQuery(objectIds, 0);
            // Runs the generated SQL to get the ids of allowed terms for the caller's object ids.
            var allowedTermIds = db.Database.SqlQuery<int>(query).ToList();

            // Term sets without any terms are excluded in SQL. A set whose terms are all
            // disallowed is still returned, with an empty Terms list.
            var termSets = db.TermSets.ApplyRequestFilters(Request).Include(x => x.Terms).Include(x => x.SourceSystem).Where(x => x.Terms.Count > 0).ToList().Select(x => TermSet.CustomTermSet(x, x.Terms.Where(t => allowedTermIds.Contains(t.Id)).ToList())).ToList();
            termSets.ForEach(ts => ts.Terms = ts.Terms.OrderBy(t => t.Order).ToList());
            return Ok(termSets);
        }

        [HttpGet]
        [Route("api/MetaDataConsumption/TermPath/{termId}")]
        public async Task<IHttpActionResult> GetPathAsync([FromUri] int termId)
        {
            // The resolver needs the context and the term id before ResolveAsync runs.
            var termPath = await new TermPathResolver()
                .WithDbContext(db)
                .WithTermId(termId)
                .ResolveAsync();

            return Ok(termPath);
        }
    }
}
