using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using BiPortal.Models.DTOs;
using BiPortal.Models.Entities;
using BiPortal.Classes.Utils;
using BiPortal.Classes.Search;
using System.Net.Http;
using Newtonsoft.Json;
using BiPortal.Models.Enums;
using Hangfire;

using BiPortal.Classes.DataGlossary;

namespace BiPortal.Controllers.WebApiControllers
{
    /// <summary>
    /// Administrator-only endpoints for managing termsets and terms: ordering, creation, edits,
    /// deletion, manager and audience lists, glossary sync, and search reindexing. Write actions
    /// also require RequireStandardNode.
    /// </summary>
    public class MetadataManagementController : BaseController
    {
        /// <summary>
        /// Return termsets
        /// </summary>
        // GET: api/MetadataManagement/Load/{sourceSystemId}
        [HttpGet]
        [Route("api/MetadataManagement/Load/{sourceSystemId}")]
        [BipAuthorize(AllowedRoles = RoleTypes.Administrator)]
        public List<TermSet> GetTermSets(int sourceSystemId)
        {
            // Loads first-level terms with their audiences and managers, plus the termset's own
            // managers, for one source system ordered by Order.
            var sets = db.TermSets
               .Include(x => x.Terms.Select(y => y.TermAudiences)) // load first-level child terms        
               .Include(x => x.Terms.Select(y => y.TermManagers)) // load first-level child term-managers
               .Include(x => x.TermManagers)
                .OrderBy(ts => ts.Order)
                .Where(x => x.SourceSystemId == sourceSystemId)
                .ToList();

            // viewmodel-structure requires terms eagerly-loading: doesnt want the b-tree nested-children..
            foreach (TermSet termSet in sets)
            {
                termSet.Terms.OrderBy(t => t.Order).ToList();
            }
            return sets;
        }

        [HttpGet]
        [Route("api/MetadataManagement/NavTermCount/{id}")]
        [BipAuthorize(AllowedRoles = RoleTypes.Administrator)]
        public int GetNavTermCount(int id)
        {
            string assetsTableName = typeof(BIAsset).Name;
            // Counts assets whose NavTerms column holds a JSON array containing id. For example,
            // NavTerms '[3,7]' matches id 7 once. The table name comes from the entity class name,
            // so the raw SQL assumes the table is named like BIAsset. OPENJSON needs SQL Server
            // with JSON support. Whole rows are loaded and then counted in memory.
            string sqlQuery = $@"
                SELECT a.*
                FROM {assetsTableName} a
                WHERE
                    (
                        SELECT COUNT(value)
                        FROM OPENJSON(a.NavTerms, '$')
                        WHERE value IN ({id})
                    ) > 0";

            List<BIAsset> assets = db.BIAssets.SqlQuery(sqlQuery).ToList();

            return assets.Count();
        }


        /// <summary>
        /// Delete a Term and its child terms
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        // DELETE: api/MetadataManagement/Terms/{id}
        [ResponseType(typeof(void))]
        [HttpDelete]
        [Route("api/MetadataManagement/Terms/{id}")]
        [RequireStandardNode]
        [BipAuthorize(AllowedRoles = RoleTypes.Administrator)]
        public async Task<IHttpActionResult> DeleteTerm(int id)
        {

            // get all terms to delete
            string query = GetChildTerms(id);
            // The list holds the start term and all its descendants. Empty means the start term
            // was not found.
            List<int> termIds = db.Database.SqlQuery<int>(query).ToList();

            if (termIds.Count() == 0)
                return NotFound();

            // check for existing associations
            List<TermAssociation> associatedItems = await CheckForAndGetAssociatedItems(termIds);

            // Deletion is refused while any term in the subtree is linked to tickets, assets or
            // threads. The 400 body lists those links, and the "Has-Associated-Items" reason
            // phrase lets the client tell this apart from other bad requests.
            if (associatedItems.Count > 0)
            {
                var responseMessage = Request.CreateResponse(HttpStatusCode.BadRequest, associatedItems);
                responseMessage.ReasonPhrase = "Has-Associated-Items";

                return ResponseMessage(responseMessage);
            }

            // Manager rows are removed and saved before the terms. Glossary deletion runs while
            // the term rows still exist in the database.
            await RemoveTermManagers(termIds);

            await BiPortal.Classes.DataGlossary.GlossarySync.DeleteTermsAsync(db, termIds);

            db.Terms.RemoveRange(db.Terms.Where(x => termIds.Contains(x.Id)));

            await db.SaveChangesAsync();

            // Search results are rebuilt by a Hangfire background job, queued only after the save
            // so the job sees the committed state.
            BackgroundJob.Enqueue(() =>
            BiPortal.Classes.Search.AssetSearchResult.BackgroundBulkUpdateResults());

            return Ok();
        }
        /// <summary>
        /// Return an SQL query to get all child terms with a recursive CTE
        /// </summary>
        /// <param name="startId"></param>
        /// <returns></returns>
        private static string GetChildTerms(int startId)
        {

            // Recursive CTE that returns the start term plus every descendant by following
            // ParentId downward. The anchor row only appears if the start term joins to a TermSet,
            // so an id with no matching set yields no rows. UNION ALL can produce repeated ids,
            // which DISTINCT collapses. For example, start 5 with children 8 and 9, where 9 has
            // child 12, gives 5, 8, 9, 12. SQL Server's default recursion limit of 100 levels
            // applies. startId is an int placed directly into the text.
            return $@"
            WITH FilteredTerms (Id, ParentId)
            AS
            (
                SELECT t.Id, t.ParentId
                FROM Term AS t
                INNER JOIN TermSet ts
					ON t.TermSetId = ts.Id
                where t.id = {startId}
            UNION ALL
                SELECT t.Id, t.ParentId
                FROM dbo.Term AS t
                     INNER JOIN FilteredTerms AS ft
                    ON t.ParentId = ft.Id
            )

            SELECT DISTINCT Id
			FROM FilteredTerms
            ";
        }
        /// <summary>
        /// Delete a TermSet and its terms
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        // DELETE: api/MetadataManagement/Termsets/{id}
        [ResponseType(typeof(void))]
        [HttpDelete]
        [Route("api/MetadataManagement/Termsets/{id}")]
        [RequireStandardNode]
        [BipAuthorize(AllowedRoles = RoleTypes.Administrator)]
        public async Task<IHttpActionResult> DeleteTermSet(int id)
        {
            // get termset to delete
            TermSet termSet = db.TermSets.Include(x => x.Terms).FirstOrDefault(x => x.Id == id);

            // Unlike DeleteTerm, a missing id returns 400 here, not 404.
            if (termSet == null)
                return BadRequest("Termset Id not found.");

            // get all terms to delete
            List<int> termIds = termSet.Terms.Select(x => x.Id).ToList();

            // check for existing associations
            List<TermAssociation> associatedItems = await CheckForAndGetAssociatedItems(termIds);

            if (associatedItems.Count > 0)
            {
                var responseMessage = Request.CreateResponse(HttpStatusCode.BadRequest, associatedItems);
                responseMessage.ReasonPhrase = "Has-Associated-Items";
                return ResponseMessage(responseMessage);
            }

            // remove term managers
            await RemoveTermManagers(termIds);

            // remove termset managers
            await RemoveTermSetManagers(id);

            await BiPortal.Classes.DataGlossary.GlossarySync.DeleteTermsAsync(db, termIds);

            // Managers at both the term and termset level are already gone by the time the set
            // itself is removed.
            db.TermSets.Remove(termSet);
            await db.SaveChangesAsync();

            BackgroundJob.Enqueue(() =>
            BiPortal.Classes.Search.AssetSearchResult.BackgroundBulkUpdateResults());

            return Ok();
        }

        // PUT: api/MetadataManagement/Termsets/Order
        [ResponseType(typeof(void))]
        [HttpPut]
        [Route("api/MetadataManagement/Termsets/Order")]
        [RequireStandardNode]
        [BipAuthorize(AllowedRoles = RoleTypes.Administrator)]
        public async Task<IHttpActionResult> PutTermSetOrder(List<TermSet> termSetData)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // get the list of termset ids from the passed in data
            List<int> termSetIds = termSetData.Select(x => x.Id).ToList();

            //get the list of termsets that is being updated.
            List<TermSet> termSets = db.TermSets
                .Where(t => termSetIds.Contains(t.Id))
                .ToList();

            // Enumerate through the list from data, and match it against member ids for going to update on.
            // Load array positon as the displayorder.
            for (int i = 0; i < termSetData.Count(); i++)
            {
                // Order is the position in the request list. Sending [12, 4, 9] gives 12→0, 4→1,
                // 9→2. Termsets left out of the list keep their old Order. If an id is repeated,
                // its last position wins.
                TermSet termSet = termSets.FirstOrDefault(x => x.Id == termSetData[i].Id);
                termSet.Order = i;
            }

            // Save changes to the database
            await db.SaveChangesAsync();
            return StatusCode(HttpStatusCode.OK);
        }

        // PUT: api/MetadataManagement/Terms/Order
        [ResponseType(typeof(void))]
        [HttpPut]
        [Route("api/MetadataManagement/Terms/Order")]
        [RequireStandardNode]
        [BipAuthorize(AllowedRoles = RoleTypes.Administrator)]
        public async Task<IHttpActionResult> PutTermOrder(List<Term> termData)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // get the list of term ids from the passed in data
            List<int> termIds = termData.Select(x => x.Id).ToList();

            //get the list of terms that is being updated.
            List<Term> terms = db.Terms
                .Where(t => termIds.Contains(t.Id))
                .ToList();

            // Enumerate through the list from data, and match it against member ids for going to update on.
            // Load array positon as the displayorder.
            for (int i = 0; i < termData.Count(); i++)
            {
                // Same positional rule as termset ordering. Terms left out of the list keep their
                // old Order, so sibling numbering may overlap.
                Term term = terms.FirstOrDefault(x => x.Id == termData[i].Id);
                term.Order = i;
            }

            // Save changes to the database
            await db.SaveChangesAsync();
            return StatusCode(HttpStatusCode.OK);
        }

        /// <summary>
        /// Add a new Term
        /// </summary>
        /// <param name="term"></param>
        /// <returns></returns>
        // POST: api/MetadataManagement/Terms
        [ResponseType(typeof(Term))]
        [HttpPost]
        [Route("api/MetadataManagement/Terms")]
        [RequireStandardNode]
        [BipAuthorize(AllowedRoles = RoleTypes.Administrator)]
        public async Task<IHttpActionResult> PostTerm(Term term)
        {

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // Check Term Doesn't already Exist
            Term existingTerm = db.Terms.FirstOrDefault(x => x.TermSetId == term.TermSetId && x.DisplayName == term.DisplayName && x.ParentId == term.ParentId);
            if (existingTerm == null)
            {
                // A new term is appended after its siblings: with three existing siblings ordered
                // 0, 1 and 2, it gets Order 3. This relies on sibling orders running from 0
                // without gaps.
                int termOrder = db.Terms.Where(x => x.ParentId == term.ParentId && x.TermSetId == term.TermSetId).Count();

                // Terms created here are always attributed to the Internal source system, with an
                // empty SourceItemId.
                SourceSystem internalSourceSystem = db.SourceSystems.FirstOrDefault(ss => ss.Type == ConnectorTypes.Internal.ToString());

                Term currentTerm = new Term()
                {
                    Id = term.Id,
                    DisplayName = term.DisplayName,
                    Order = termOrder,
                    TermSetId = term.TermSetId,
                    ParentId = term.ParentId,
                    SourceSystemId = internalSourceSystem.Id,
                    SourceItemId = String.Empty
                };

                db.Terms.Add(currentTerm);
                // Saved before audiences and managers so that currentTerm.Id holds the
                // store-generated key those rows point to.
                await db.SaveChangesAsync();

                // Get the contents of the audiences property as a list of guids
                List<Guid> audiences = JsonConvert.DeserializeObject<List<Guid>>(term.Audiences);

                // Update audiences for this term
                await MetedataManagement.UpdateTermAudience(db, audiences, currentTerm.Id);

                // Get the contents of the managers property as a list of guids
                List<Guid> managers = JsonConvert.DeserializeObject<List<Guid>>(term.Managers);

                // Update managers for this term
                await UpdateTermManagers(currentTerm.Id, managers);

                // The term is already committed at this point. The glossary step below runs only
                // for termsets flagged IsGlossary.
                BackgroundJob.Enqueue(() =>
                BiPortal.Classes.Search.AssetSearchResult.BackgroundBulkUpdateResults());

                // Process glossary sync for the new term
                TermSet termSet = await db.TermSets.FindAsync(term.TermSetId);
                if (termSet == null)
                    return BadRequest("Termset Id not found.");
                
                if (termSet.IsGlossary)
                {
                    await GlossarySync.SyncTermsAsync(db, currentTerm.Id);
                }

                return Ok(currentTerm);
            }
            else
            {
                return BadRequest("A term with this name already exists.");
            }
        }

        /// <summary>
        /// Add a new TermSet
        /// </summary>
        /// <param name="termSet"></param>
        /// <returns></returns>
        // POST: api/MetadataManagement/TermSets
        [ResponseType(typeof(TermSet))]
        [HttpPost]
        [Route("api/MetadataManagement/TermSets")]
        [RequireStandardNode]
        [BipAuthorize(AllowedRoles = RoleTypes.Administrator)]
        public async Task<IHttpActionResult> PostTermSet(TermSet termSet)
        {
            if (!ModelState.IsValid) { 
                return BadRequest(ModelState); 
            }

            // Check Term Set Doesn't already Exist
            TermSet existingTermSet = db.TermSets.FirstOrDefault(x => x.DisplayName == termSet.DisplayName);
            if (existingTermSet != null)
                return BadRequest("Term Set with this name already exists.");

            // set display order for termset
            termSet.Order = db.TermSets.Max(x => x.Order) + 1;

            db.TermSets.Add(termSet);
            // Saved first so termSet.Id is populated for the manager rows.
            await db.SaveChangesAsync();

            // Get the contents of the managers property as a list of guids
            List<Guid> managers = JsonConvert.DeserializeObject<List<Guid>>(termSet.Managers);

            // Update managers for this termset
            await UpdateTermSetManagers(termSet.Id, managers);

            return Ok(termSet);
        }

        /// <summary>
        /// Update an Existing Term 
        /// </summary>
        /// <param name="termData"></param>
        /// <returns></returns>
        // PUT: api/MetadataManagement/Terms/{id}
        [ResponseType(typeof(void))]
        [HttpPut]
        [Route("api/MetadataManagement/Terms/{id}")]
        [RequireStandardNode]
        [BipAuthorize(AllowedRoles = RoleTypes.Administrator)]
        public async Task<IHttpActionResult> PutTerm(Term termData)
        {
            if (!ModelState.IsValid) { 
                return BadRequest(ModelState);
            }

            // Does the Term Exist?
            Term term = db.Terms.FirstOrDefault(x => x.Id == termData.Id);
            if (term == null)
                return BadRequest("Term Id not found.");

            // Check if the term name has been changed
            if (!term.DisplayName.Equals(termData.DisplayName))
            {
                // Get the siblings of the term, termset nor termset will probably not change 
                Term duplicateTerm = await db.Terms.FirstOrDefaultAsync(t => t.TermSetId == termData.TermSetId && t.ParentId == termData.ParentId && t.DisplayName.Equals(termData.DisplayName));
                if (duplicateTerm != null)
                    return BadRequest("A term with this name already exists.");
                else
                    //else update the displayname of the term
                    term.DisplayName = termData.DisplayName;
            }

            // ParentId and Order are taken as sent, without renumbering the old or new siblings.
            // TermSetId is never changed here.
            term.Order = termData.Order;
            term.ParentId = termData.ParentId;
            await db.SaveChangesAsync();

            // Get the contents of the audiences property as a list of guids
            List<Guid> audiences = JsonConvert.DeserializeObject<List<Guid>>(termData.Audiences);

            // Update audiences for this term
            await MetedataManagement.UpdateTermAudience(db, audiences, termData.Id);

            // Get the contents of the managers property as a list of guids
            List<Guid> managers = JsonConvert.DeserializeObject<List<Guid>>(termData.Managers);

            // Update managers for this term
            await UpdateTermManagers(termData.Id, managers);

            BackgroundJob.Enqueue(() =>
            BiPortal.Classes.Search.AssetSearchResult.BackgroundBulkUpdateResults());

            // Process glossary sync
            TermSet termSet = await db.TermSets.FindAsync(termData.TermSetId);

            if (termSet == null)
                return BadRequest("Termset Id not found.");

            if (!termSet.IsGlossary)
                return StatusCode(HttpStatusCode.OK);

            await GlossarySync.SyncTermsAsync(db, term.Id);
            // Persists whatever the glossary sync tracked on the shared context.
            await db.SaveChangesAsync();

            return StatusCode(HttpStatusCode.OK);
        }

        /// <summary>
        /// Update an Existing TermSet 
        /// </summary>
        /// <param name="termSetData"></param>
        /// <returns></returns>
        // PUT: api/MetadataManagement/TermSets/{id}
        [ResponseType(typeof(void))]
        [HttpPut]
        [Route("api/MetadataManagement/TermSets/{id}")]
        [RequireStandardNode]
        [BipAuthorize(AllowedRoles = RoleTypes.Administrator)]
        public async Task<IHttpActionResult> PutTermSet(TermSet termSetData)
        {

            if (!ModelState.IsValid) { 
                return BadRequest(ModelState);
            }

            TermSet existingTermSet = await db.TermSets
                .Include(x => x.Terms)
                .Where(x => x.Id == termSetData.Id).FirstOrDefaultAsync();

            if (existingTermSet == null)
                return BadRequest("Termset Id not found.");


            if (!termSetData.DisplayName.Equals(existingTermSet.DisplayName))
            {
                TermSet duplicateTermSet = await db.TermSets.FirstOrDefaultAsync(t => t.DisplayName.Equals(termSetData.DisplayName));

                if (duplicateTermSet != null)
                    return BadRequest("A term with this name already exists.");

                existingTermSet.DisplayName = termSetData.DisplayName;
                // A rename is saved immediately, before the glossary branch runs.
                await db.SaveChangesAsync();
            }

            // Toggling the glossary flag drives sync. Switching it on syncs every term in the set
            // and then every asset linked to any of them. Switching it off removes the set's terms
            // from the glossary. The stored IsGlossary still holds the old value while these calls
            // run, because it is assigned further down.
            if (existingTermSet.IsGlossary != termSetData.IsGlossary)
            {
                if (termSetData.IsGlossary) // Changed from false to true
                {
                    // Sync all terms in this termset
                    List<int> termIds = existingTermSet.Terms.Select(x => x.Id).ToList();

                    // The asset filter is passed as an IQueryable and only runs when
                    // SyncAssetsAsync enumerates it.
                    await GlossarySync.SyncTermsAsync(db, termIds);

                    // Sync all assets that are associated with these terms
                    await GlossarySync.SyncAssetsAsync(
                        db,
                        db.BIAssets.Include(x => x.BIAssetTerms)
                            .Where(x => termIds.Intersect(x.BIAssetTerms.Select(y => y.Id)).Any()));

                }
                else // Changed from true to false
                {
                    List<int> termIds = existingTermSet.Terms.Select(x => x.Id).ToList();

                    await GlossarySync.DeleteTermsAsync(db, termIds);
                }
            }


            // Apply changes to termset
            if (existingTermSet != null)
            {
                // Every flag and Order is overwritten from the request, so fields missing from the
                // body become false or 0.
                existingTermSet.IsSystem = termSetData.IsSystem;
                existingTermSet.IsNavigation = termSetData.IsNavigation;
                existingTermSet.Order = termSetData.Order;
                existingTermSet.IsSlicer = termSetData.IsSlicer;
                existingTermSet.AllowMultipleValues = termSetData.AllowMultipleValues;
                existingTermSet.IsBiAsset = termSetData.IsBiAsset;
                existingTermSet.IsGlossary = termSetData.IsGlossary;
                existingTermSet.IsHelpdesk = termSetData.IsHelpdesk;
                existingTermSet.IsCommentary = termSetData.IsCommentary;
                existingTermSet.IsRequired = termSetData.IsRequired;
                existingTermSet.IsNavMenu = termSetData.IsNavMenu;

                // Get the contents of the managers property as a list of guids
                List<Guid> managers = JsonConvert.DeserializeObject<List<Guid>>(termSetData.Managers);

                // Update managers for this termset
                await UpdateTermSetManagers(termSetData.Id, managers);

                await db.SaveChangesAsync();

                BackgroundJob.Enqueue(() =>
                BiPortal.Classes.Search.AssetSearchResult.BackgroundBulkUpdateResults());
            }
            else
            {
                return NotFound();
            }

            return StatusCode(HttpStatusCode.OK);
        }

        /// <summary>
        /// Check For Associations Amongst Terms Being Deleted
        /// </summary>
        /// <param name="termSetId"></param>
        /// <returns></returns>
        // GET: api/MetadataManagement/Associations/TermSets/{termSetId}
        [HttpGet]
        [Route("api/MetadataManagement/Associations/TermSets/{termSetId}")]
        [BipAuthorize(AllowedRoles = RoleTypes.Administrator)]
        public async Task<IHttpActionResult> GetTermSetAssociations(int termSetId)
        {
            // get termset to delete
            TermSet termSet = db.TermSets.Include(x => x.Terms).Where(x => x.Id == termSetId).FirstOrDefault();

            // Read-only version of the check DeleteTermSet runs. It returns an empty list when
            // nothing is linked.
            if (termSet == null)
                return BadRequest("Termset Id not found.");

            // get all terms to delete
            List<int> termIds = termSet.Terms.Select(x => x.Id).ToList();

            // check for existing associations
            List<TermAssociation> results = await CheckForAndGetAssociatedItems(termIds);

            return Ok(results);
        }

        /// <summary>
        /// Check For Associations Amongst Terms Being Deleted
        /// </summary>
        /// <param name="termId"></param>
        /// <returns></returns>
        // GET: api/MetadataManagement/Associations/Terms/{termId}
        [HttpGet]
        [Route("api/MetadataManagement/Associations/Terms/{termId}")]
        [BipAuthorize(AllowedRoles = RoleTypes.Administrator)]
        public async Task<IHttpActionResult> GetTermAssociations(int termId)
        {
            // get all terms to delete
            string query = GetChildTerms(termId);
            // Same subtree as DeleteTerm would delete, including the term itself.
            List<int> termIds = db.Database.SqlQuery<int>(query).ToList();

            if (termIds.Count() == 0)
                return NotFound();

            // check for existing associations
            List<TermAssociation> results = await CheckForAndGetAssociatedItems(termIds);

            return Ok(results);
        }

        /// <summary>
        /// Update the list of managers for term
        /// </summary>
        /// <param name="termId"></param>
        /// <param name="managers"></param>
        /// <returns></returns>
        private async Task UpdateTermManagers(int termId, List<Guid> managers)
        {
            // Ok, first remove all of the current managers for this term id
            var existingTermManagers = db.TermManagers.Where(x => x.TermId == termId);
            // Managers are replaced, not merged. All existing rows are deleted and saved, then the
            // new list is added. An empty list clears all managers.
            if (existingTermManagers.Count() > 0)
            {
                db.TermManagers.RemoveRange(existingTermManagers);
                await db.SaveChangesAsync();
            }

            // Now, if there's anything in the managers list for the term, then re-add the managers to the table
            if (managers.Count > 0)
            {
                // Each GUID becomes one TermManager row stored in Audiences, with SourceSystemId
                // fixed at 1. Duplicate GUIDs give duplicate rows.
                var newTermManagers = managers.Select(x => new TermManager
                {
                    TermId = termId,
                    Audiences = x,
                    SourceSystemId = 1
                });

                db.TermManagers.AddRange(newTermManagers);
                await db.SaveChangesAsync();
            }
        }

        /// <summary>
        /// Update the list of managers for termset
        /// </summary>
        /// <param name="termSetId"></param>
        /// <param name="managers"></param>
        /// <returns></returns>
        private async Task UpdateTermSetManagers(int termSetId, List<Guid> managers)
        {
            // Ok, first remove all of the current managers for this termset id
            var existingTermSetManagers = db.TermManagers.Where(x => x.TermSetId == termSetId);
            // Term and termset managers share the TermManagers table. Termset rows are the ones
            // keyed by TermSetId.
            if (existingTermSetManagers.Count() > 0)
            {
                db.TermManagers.RemoveRange(existingTermSetManagers);
                await db.SaveChangesAsync();
            }

            // Now, if there's anything in the managers list for the termset, then re-add the managers to the table
            if (managers.Count > 0)
            {
                var newTermManagers = managers.Select(x => new TermManager
                {
                    TermSetId = termSetId,
                    Audiences = x,
                    SourceSystemId = 1
                });

                db.TermManagers.AddRange(newTermManagers);
                await db.SaveChangesAsync();
            }
        }

        /// <summary>
        /// Method To Check For Associated Assets/Tickets/Discussions
        /// </summary>
        /// <param name="termIds"></param>
        /// <returns></returns>
        private async Task<List<TermAssociation>> CheckForAndGetAssociatedItems(List<int> termIds)
        {
            // construct the list of associated terms, assets, tickets and threads
            List<TermAssociation> associatedItems = new List<TermAssociation>();

            var termsToDelete = db.Terms.Where(x => termIds.Contains(x.Id));

            // The count filters become SQL subqueries. Because the result below is projected into
            // TermAssociation rather than an entity, EF ignores the Include calls for that
            // projection.
            var termsWithItems = termsToDelete
                .Include("Tickets")
                .Include("BIAssets")
                .Include("Threads.BIAsset")
                .Where(x => x.Tickets.Count > 0 || x.BIAssets.Count > 0 || x.Threads.Count > 0);

            // A cheap count runs first, and the projection query runs only when some term has
            // links. An empty list means nothing is associated, and callers treat that as
            // deletable.
            var hasAssociations = await termsWithItems.CountAsync() > 0;

            if (hasAssociations)
            {
                // For discussions, ParentId carries the asset the thread belongs to. Assets and
                // tickets always get 0.
                associatedItems = termsWithItems.Select(x => new TermAssociation
                {
                    Id = x.Id,
                    Name = x.DisplayName,
                    Assets = x.BIAssets.Select(y => new TermAssociationItem
                    {
                        Id = y.Id,
                        ParentId = 0,
                        NameOrDescription = y.Name,
                    }),
                    Tickets = x.Tickets.Select(y => new TermAssociationItem
                    {
                        Id = y.Id,
                        ParentId = 0,
                        NameOrDescription = y.Title,
                    }),
                    Discussions = x.Threads.Select(y => new TermAssociationItem
                    {
                        Id = y.Id,
                        ParentId = y.BIAssetId,
                        NameOrDescription = y.Subject,
                    }),
                }).ToList();
            }

            return associatedItems;
        }

        /// <summary>
        /// Method to remove any current managers for a termset
        /// </summary>
        /// <param name="termSetId"></param>
        /// <returns></returns>
        private async Task RemoveTermSetManagers(int termSetId)
        {

            IQueryable<TermManager> termManagers = db.TermManagers.Where(x => x.TermSetId == termSetId);

            // Skips SaveChanges when nothing matches. RemoveRange loads the matching rows before
            // deleting them.
            if (termManagers.Count() == 0)
                return;
            db.TermManagers.RemoveRange(termManagers);
            await db.SaveChangesAsync();
        }

        /// <summary>
        /// Method to remove any current managers for a list of terms
        /// </summary>
        /// <param name="termIds"></param>
        /// <returns></returns>
        private async Task RemoveTermManagers(List<int> termIds)
        {

            // Termset-level rows have no TermId, so they never match this list.
            IQueryable<TermManager> termManagers = db.TermManagers.Where(x => termIds.Contains((int)x.TermId));

            if (termManagers.Count() == 0)
                return;

            db.TermManagers.RemoveRange(termManagers);
            await db.SaveChangesAsync();
        }
    }
}
