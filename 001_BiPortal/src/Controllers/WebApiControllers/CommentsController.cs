/*
 * Serves the discussion endpoints for assets: listing threads, reading a thread's comments,
 * creating threads and comments, and deleting comments. Every action first checks the
 * DefaultDiscussion system setting through CanUseDiscussions. Read and reply access depends on the
 * thread's Audiences, a JSON list of directory object ids, compared against the caller's object
 * ids. An empty list "[]" opens a thread to everyone. New threads and comments are saved before
 * usage is logged and subscribers are notified, because both need keys that exist only after the
 * save.
 */
using BiPortal.Classes.Utils;
using BiPortal.Models.DTOs;
using BiPortal.Models.Entities;
using BiPortal.Models.Enums;
using BiPortal.Models.Extensions;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Description;
using Newtonsoft.Json;
using System.Web.Http.Results;

namespace BiPortal.Controllers.WebApiControllers
{
    [BipAuthorize(AllowedRoles = RoleTypes.Consumer)]
    public class CommentsController : BaseController
    {
        // GET: api/comments
        [HttpGet]
        [Route("api/comments")]
        [ResponseType(typeof(IQueryable<CommentDto>))]
        public async Task<IHttpActionResult> Get()
        {
            if (!CanUseDiscussions())
                return BadRequest("Discussions are disabled, please contact your Administrator to enable this feature");
           
            var threadId = 0;
            var threadIdValue = string.Empty;
            // A missing or non-numeric Id leaves threadId at 0, so the lookup below searches for a
            // thread with Id 0.
            if (Request.TryGetQueryValue("Id", out threadIdValue) && int.TryParse(threadIdValue, out var Id))
            {
                threadId = Id;
            }

            // Comments are eagerly loaded so the final mapping needs no further query.
            var thread = db.Threads.ApplyRequestFilters(Request).Include(t => t.Comments).FirstOrDefault(t => t.Id == threadId);

            if (thread == null)
                return NotFound();
            var objectIds = await GetObjectGuids();

            var audiences = JsonConvert.DeserializeObject<List<Guid>>(thread.Audiences);
            // Any one clause grants access: an open thread, an audience id shared with the caller,
            // an admin caller, or the thread's author. For example, Audiences ["g1","g2"] and
            // caller ids {g2} give a count of 1, so access is allowed.
            var allowed = (thread.Audiences == "[]" || audiences.Count(a => objectIds.Contains(a)) > 0 || IsAdmin()) || thread.AuthorId == GetUserId();
            if (!allowed)
                return BadRequest("You do not have access to this thread.");

            return Ok(CommentDto.FromComments(thread.Comments));
        }

        // GET: api/comments/threads?Id= (the asset's id)
        [HttpGet]
        [Route("api/comments/threads")]
        [ResponseType(typeof(IEnumerable<ThreadDto>))]
        public async Task<IHttpActionResult> GetThreads()
        {
            if (!CanUseDiscussions())
                return BadRequest("Discussions are disabled, please contact your Administrator to enable this feature");

            var assetId = 0;
            if (Request.TryGetQueryValue("Id", out string assetIdValue) && int.TryParse(assetIdValue, out var Id))
            {
                assetId = Id;
            }

            var objectIds = await GetObjectGuids();
            var isAdmin = IsAdmin();
            var userId = GetUserId();
            // The audience rule of reading a thread's comments (Get) decides which threads are listed.
            var threads = db.Threads.ApplyRequestFilters(Request).Include(t => t.Comments).Include(t => t.ThreadTerms)
                .Where(t => t.BIAssetId == assetId).ToList()
                .Where(t => t.Audiences == "[]" || JsonConvert.DeserializeObject<List<Guid>>(t.Audiences).Any(a => objectIds.Contains(a)) || isAdmin || t.AuthorId == userId)
                .Select(t => new ThreadDto(t));

            return Ok(threads);
        }

        // POST: api/comments/threads
        [HttpPost]
        [Route("api/comments/threads")]
        [ResponseType(typeof(ThreadDto))]
        public async Task<IHttpActionResult> PostThread(ThreadDto threadDto)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            if (!CanUseDiscussions())
                return BadRequest("Discussions are disabled, please contact your Administrator to enable this feature");

            // The DTO's comments are only checked, not stored: a new thread starts without comments.
            threadDto.Comments = threadDto.Comments ?? new List<CommentDto>();
            var result = threadDto.IsXssSafe();
            if (!result.IsSafe)
                return BadRequest("Thread contains potential cross-site scripting. " + result.Error);

            // Stored as the reading rule reads it: a JSON list of object ids, "[]" when open to all.
            var audiences = JsonConvert.DeserializeObject<List<Guid>>(threadDto.Audiences ?? "[]");

            // The DTO's term sets name the terms, as a ticket's do.
            var termIds = threadDto.ThreadTerms.SelectMany(x => x.Terms);
            // On a control node, terms are limited to the thread's source system, so ids from
            // another system are dropped.
            IQueryable<Term> termBaseQuery = db.Terms;
            if (NodeConfiguration.IsControl)
                termBaseQuery = termBaseQuery.Where(x => x.SourceSystemId == threadDto.SourceSystemId);

            var thread = new BiPortal.Models.Entities.Thread
            {
                Subject = threadDto.Subject,
                Description = threadDto.Description,
                Audiences = JsonConvert.SerializeObject(audiences),
                BIAssetId = threadDto.BiAssetId,
                SourceSystemId = threadDto.SourceSystemId,
                ThreadTerms = termBaseQuery.Where(x => termIds.Contains(x.Id)).ToList(),
                Comments = new List<Comment>(),
                AuthorId = GetUserId(),
                StartDate = DateTime.UtcNow,
                UpdatedDate = DateTime.UtcNow
            };
            db.Threads.Add(thread);
            await db.SaveChangesAsync();

            // Runs after SaveChangesAsync so the thread has its generated key and asset id.
            await log.LogUsageAsync(thread.BIAssetId, LogType.DiscussionCreate, Guid.Empty);

            // thread.Id is only filled in by the save above, so subscribers must be added after
            // it.
            await ThreadSubscriberManagement.AddAndNotifySubscribers(db, threadDto.Subscribers, thread.SourceSystemId, thread.Id, thread.AuthorId);

            return Ok(new ThreadDto(thread));
        }

        [HttpPost]
        [Route("api/comments")]
        [ResponseType(typeof(void))]
        public async Task<IHttpActionResult> PostComment(CommentDto commentDto)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            if (!CanUseDiscussions())
                return BadRequest("Discussions are disabled, please contact your Administrator to enable this feature");

            var result = commentDto.IsXssSafe();
            if (!result.IsSafe)
                return BadRequest("Comment contains potential cross-site scripting. " + result.Error);

            // The posted Author must equal the caller, so a comment cannot be attributed to
            // someone else.
            if(commentDto.Author != GetUserId())
                return BadRequest("You do not have permission to post as another user.");

            // The creation time comes from the server clock, replacing any client value before
            // FromDto copies it.
            commentDto.CreatedDate = DateTime.UtcNow;
            // Subscribers and Comments are loaded for the subscription check below.
            var threadQuery = db.Threads.Include(x => x.Subscribers).Include(x => x.Comments) as IQueryable<BiPortal.Models.Entities.Thread>;
            // On a control node, the thread must also belong to the comment's source system.
            if (NodeConfiguration.IsControl)
                threadQuery = threadQuery.Where(x => x.SourceSystemId == commentDto.SourceSystemId);
            var thread = await threadQuery.FirstOrDefaultAsync(t => t.Id == commentDto.ThreadId);

            if (thread == null)
                return NotFound();

            // Check the user has permission to reply to this thread
            var objectIds = await GetObjectGuids();
            var audiences = JsonConvert.DeserializeObject<List<Guid>>(thread.Audiences);
            // This rule grants access through an open thread, a shared audience id, or an admin
            // caller.
            var allowed = (thread.Audiences == "[]" || audiences.Count(a => objectIds.Contains(a)) > 0 || IsAdmin());
            if (!allowed)
                return BadRequest("You do not have access to this thread.");

            // Check if User already in Subscribers list
            var existingComments = thread.Comments.Any(x => x.Author == commentDto.Author);
            var existingSubscriber = thread.Subscribers.Any(x => x.Subscriber == commentDto.Author);
            // A first-time participant is subscribed. The new subscriber is tracked through the
            // loaded thread, so the SaveChangesAsync below stores it together with the comment.
            if (!existingComments && !existingSubscriber)
            {
                thread.Subscribers.Add(new ThreadSubscriber { Subscriber = commentDto.Author, SourceSystemId = commentDto.SourceSystemId });
            }


            var newComment = Comment.FromDto(commentDto);
            db.Comments.Add(newComment);
            await db.SaveChangesAsync();

            // The thread is queried again only to get its asset id for the usage log.
            int BiAssetId = (await db.Threads.FirstOrDefaultAsync(f => f.Id == commentDto.ThreadId)).BIAssetId;
            await log.LogUsageAsync(BiAssetId, LogType.CommentCreate, Guid.Empty);

            //Get and Update Subscribers
            await ThreadSubscriberManagement.UpdateAndNotifySubscribers(db, commentDto.Subscribers, newComment.SourceSystemId, newComment.ThreadId, newComment.Author);

            return StatusCode(HttpStatusCode.NoContent);
        }

        // DELETE: api/comments
        [HttpDelete]
        [Route("api/comments")]
        [ResponseType(typeof(void))]
        public async Task<IHttpActionResult> DeleteComment()
        {
            if (!CanUseDiscussions())
                return BadRequest("Discussions are disabled, please contact your Administrator to enable this feature");

            int id = 0;
            var commentIdValue = string.Empty;
            // Without a valid Id, id stays 0.
            if (Request.TryGetQueryValue("Id", out commentIdValue) && int.TryParse(commentIdValue, out var commentId))
            {
                id = commentId;
            }

            int sourceSystemId = 0;
            Comment comment;
            if (NodeConfiguration.IsControl)
            {
                // Get sourcesystemId
                var sourceSystemValue = string.Empty;
                // On a control node, comments are scoped by the sourceSystem query value, which
                // defaults to 0 when absent or invalid.
                if (Request.TryGetQueryValue("sourceSystem", out sourceSystemValue) && int.TryParse(sourceSystemValue, out var ssId))
                {
                    sourceSystemId = ssId;
                }
                comment = db.Comments.Where(x => x.SourceSystemId == sourceSystemId).FirstOrDefault(x => x.Id == id);
            }
            else
            {
                // FindAsync looks the comment up by primary key alone.
                comment = await db.Comments.FindAsync(id);
            }
           
            if (comment == null)
            {
                return NotFound();
            }
            // Only the comment's author or an admin may delete it.
            if (this.GetUserId() != comment.Author && !IsAdmin())
                return BadRequest("You do not have permission to delete this comment");

            db.Comments.Remove(comment);
            await db.SaveChangesAsync();
            // The removed entity still holds ThreadId in memory, so its thread's asset can be
            // found for the log.
            int BiAssetId = (await db.Threads.FirstOrDefaultAsync(f => f.Id == comment.ThreadId)).BIAssetId;
            await log.LogUsageAsync(BiAssetId, LogType.CommentDelete, Guid.Empty);

            return StatusCode(HttpStatusCode.NoContent);
        }

        /// <summary>
        /// Discussions are on when the DefaultDiscussion setting is missing. Otherwise bool.Parse
        /// reads the setting's Value, accepts only "true" or "false" in any letter case, and throws
        /// on any other text.
        /// </summary>
        private bool CanUseDiscussions()
        {
            var discussionsOn = db.SystemInstance.FirstOrDefault(si => si.Name == "DefaultDiscussion");
            if (discussionsOn == null)
                return true;

            return bool.Parse(discussionsOn.Value);
        }
    }
}
