/*
 * Serves the Web API endpoints for term sets and their terms. GetTermSets returns the term sets
 * the caller manages, with terms, term audiences and managers loaded. PostTerm and PutTerm create
 * or rename a term, then pass the request's audience list to MetedataManagement.UpdateTermAudience
 * and queue a Hangfire job that bulk-updates asset search results. For a term set marked as a
 * glossary, they also sync the term through GlossarySync. Each write saves the term before its
 * audiences are updated, so the term row exists when audiences are attached to its Id.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using BiPortal.Classes.Utils;
using BiPortal.Models.Entities;
using Hangfire;
using Newtonsoft.Json;
using Serilog;

namespace BiPortal.Controllers.WebApiControllers
{
    [RoutePrefix("api/metadataManagementManager")]
    public class MetadataManagementManagerController : BaseController
    {
        [HttpGet]
        [Route("")]
        [ResponseType(typeof(TermSet[]))]
        [RequireStandardNode()]
        public async Task<IHttpActionResult> GetTermSets()
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // These GUIDs are matched against each manager's Audiences value. A term set is
            // returned when any manager on the set itself, or on any of its terms, matches one of
            // them.
            List<Guid> userAudience = await GetObjectGuids();
            var data = 
                await db.TermSets.OrderBy(termSet => termSet.Order)
                    .Include(termSet => termSet.Terms)
                    .Include(termSet => termSet.Terms.Select(term => term.TermAudiences))
                    .Include(termSet => termSet.Terms.Select(term => term.TermManagers))
                    .Include(termSet => termSet.TermManagers)
                    .Where(termSet => 
                        termSet.TermManagers.Any(termManager => userAudience.Contains(termManager.Audiences))
                        || termSet.Terms.Any(
                            term => term.TermManagers.Any(termManager => userAudience.Contains(termManager.Audiences))))
                    .ToListAsync();
            
            if (data == null)
            {
                return NotFound();
            }

            return Ok(data);
        }

        [HttpPost]
        [Route("postTerm")]
        [ResponseType(typeof(Term))]
        [RequireStandardNode()]
        public async Task<IHttpActionResult> PostTerm(Term newTerm)
        {
            if (!ModelState.IsValid)
                return BadRequest(ModelState);

            //check to see if this term already exists in the termset
            var existingTerm = await db.Terms.FirstOrDefaultAsync(x => x.TermSetId == newTerm.TermSetId
                                                  && x.DisplayName == newTerm.DisplayName
                                                  && x.ParentId == newTerm.ParentId);
            // Duplicates are judged within one term set and one parent: a second "Sales" under the
            // same parent is rejected, while "Sales" under a different parent is allowed.
            if (existingTerm != null)
                return BadRequest("A term with this name already exists.");

            // The new term's Order is the count of its existing siblings, which appends it after
            // them. If the siblings hold orders 0, 1 and 2, the count is 3 and the new term gets
            // Order 3.
            var termOrder = db.Terms.Where(x => x.ParentId == newTerm.ParentId && (x.TermSetId == newTerm.TermSetId)).Count();
            // Terms created here are attached to the internal source system and given an empty
            // SourceItemId, which marks them as created in the portal rather than imported from a
            // connector.
            var internalSourceSystem = await db.SourceSystems.FirstOrDefaultAsync(ss => ss.Type == Models.Enums.ConnectorTypes.Internal.ToString());

            // Add new term to db
            Term currentTerm = new Term
            {
                Id = newTerm.Id,
                DisplayName = newTerm.DisplayName,
                Order = termOrder,
                TermSetId = newTerm.TermSetId,
                ParentId = newTerm.ParentId,
                SourceSystemId = internalSourceSystem.Id,
                SourceItemId = string.Empty
            };
            db.Terms.Add(currentTerm);
            // The term is saved first so that UpdateTermAudience and the glossary sync can work
            // with a stored term Id.
            await db.SaveChangesAsync();

            // Audiences arrives as a JSON array of GUID strings and is deserialized into the list
            // passed to UpdateTermAudience.
            var audienceList = JsonConvert.DeserializeObject<List<Guid>>(newTerm.Audiences);
            await MetedataManagement.UpdateTermAudience(db, audienceList, currentTerm.Id);
            // Hangfire runs the bulk search update later, outside this request, so the response
            // does not wait for it.
            BackgroundJob.Enqueue(() => Classes.Search.AssetSearchResult.BackgroundBulkUpdateResults());

            // The term and its audiences are already saved at this point, so returning BadRequest
            // here leaves them in the database.
            var termSet = await db.TermSets.FindAsync(newTerm.TermSetId);
            if (termSet == null)
                return BadRequest("Termset Id not found.");

            if (termSet.IsGlossary)
            {
                await Classes.DataGlossary.GlossarySync.SyncTermsAsync(db, currentTerm.Id);
            }

            return Ok(currentTerm);
        }

        [HttpPut]
        [Route("putTerm")]
        [ResponseType(typeof(void))]
        [RequireStandardNode()]
        public async Task<IHttpActionResult> PutTerm(Term updateTerm)
        {
            if (!ModelState.IsValid)
                return BadRequest(ModelState);

            // find the term to update 
            var existingTerm = await db.Terms.FirstOrDefaultAsync(t => t.Id == updateTerm.Id);
            if (existingTerm == null)
                return BadRequest("Term ID not found.");

            // The comparison is ordinal, so a change of letter case alone still counts as a rename
            // and goes through the duplicate check.
            if (!string.Equals(updateTerm.DisplayName, existingTerm.DisplayName))
            {
                // make sure this does not result in duplicates
                var duplicateTerm = await db.Terms.FirstOrDefaultAsync(t =>
                        t.TermSetId == updateTerm.TermSetId && t.ParentId == updateTerm.ParentId &&
                        t.DisplayName.Equals(updateTerm.DisplayName));

                if (duplicateTerm != null)
                    return BadRequest("A term with this name already exists.");

                // Update new term name
                existingTerm.DisplayName = updateTerm.DisplayName;
                // This save happens only when the name changed.
                await db.SaveChangesAsync();
            }

            // Audiences are updated on every PUT, whether or not the name changed.
            var audienceList = JsonConvert.DeserializeObject<List<Guid>>(updateTerm.Audiences);
            await MetedataManagement.UpdateTermAudience(db, audienceList, updateTerm.Id);

            BackgroundJob.Enqueue(() => Classes.Search.AssetSearchResult.BackgroundBulkUpdateResults());

            var termset = await db.TermSets.FindAsync(updateTerm.TermSetId);
            if (termset == null)
                return BadRequest("Termset ID not found");

            if (termset.IsGlossary)
            {
                await Classes.DataGlossary.GlossarySync.SyncTermsAsync(db, updateTerm.Id);
            }

            return Ok();
        }
    }
}
