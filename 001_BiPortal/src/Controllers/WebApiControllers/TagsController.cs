using BiPortal.Classes.Notifications.Types;
using BiPortal.Classes.Utils;
using BiPortal.Models.DTOs.Tags;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using BiPortal.Models.Entities;
using System.Data.Entity.Core.Objects.DataClasses;
using BiPortal.Models.DTOs.Assets;
using BiPortal.Models.Extensions;
using BiPortal.Models.Queries;
using BiPortal.Models;
using BiPortal.Models.Enums;

namespace BiPortal.Controllers.WebApiControllers
{
    /// <summary>
    /// Controller class for tag-related service endpoints
    /// </summary>
    [RoutePrefix("api/tags")]
    public class TagsController : BaseController
    {
        #region Helper Functions

        /// <summary>
        /// Gets a boolean indicating whether the response from managed-tags endpoints
        /// should include asset URLs
        /// </summary>
        private bool IncludeAssets
        {
            // Only a query value that parses as "true" enables assets; a missing, empty or
            // unparsable value such as "yes" gives false.
            get
            {
                string queryValue;
                bool queryBool;

                // Get the query value from the request
                return this.Request.TryGetQueryValue("IncludeAssets", out queryValue)
                        && bool.TryParse(queryValue, out queryBool) && queryBool;
            }
        }

        /// <summary>
        /// Gets a <see cref="ManagedTagsUtility"/> instance with which to manage managed tags
        /// </summary>
        private ManagedTagsUtility TagsUtility => new ManagedTagsUtility(this.db, this.IncludeAssets);

        /// <summary>
        /// Gets an <see cref="IHttpActionResult"/> for a request for a tag without a value
        /// </summary>
        private IHttpActionResult NoTagValueResult => BadRequest("No Tag value provided");

        #endregion
        #region API Endpoints

        /// <summary>
        /// Handles requests for whether tags are insensitive
        /// </summary>
        /// <returns><see cref="HttpStatusCode.OK"/> and tag casing behaviour</returns>
        [HttpGet]
        [Route("isInsensitive")]
        [BipAuthorize(AllowedRoles = RoleTypes.Consumer)]
        public async Task<IHttpActionResult> GetIsInsensitive()
        {
            if (!this.ModelState.IsValid)
                return BadRequest(this.ModelState);

            // This endpoint reports true only for TagCasingBehaviour.Insensitive; every other casing
            // behaviour gives false.
            var tagCasingBehaviour = await this.TagsUtility.GetTagCasingBehaviourAsync();
            return Ok(tagCasingBehaviour == TagCasingBehaviour.Insensitive);
        }

        /// <summary>
        /// Handles "GET" requests for managed tags
        /// </summary>
        /// <returns><see cref="HttpStatusCode.OK"/> and managed tags</returns>
        [HttpGet]
        [BipAuthorize(AllowedRoles = RoleTypes.Consumer | RoleTypes.Administrator | RoleTypes.TagManager)]
        public async Task<IHttpActionResult> GetTagsPaginatedAsync()
        {
            string searchQuery;
            // The search filter is applied before the type filter, so both narrow the same query
            // and combine as AND.
            var tagQuery = this.TagsUtility.BaseTagQuery;
            if (this.Request.TryGetQueryValue("search", out searchQuery))
                tagQuery = tagQuery.Where(tag => tag.Value.Contains(searchQuery));

            // Get tag type from query string, e.g. published/unpublished
            string queryType;
            // Any other "type" value, including a different casing such as "published", is ignored
            // and returns both published and unpublished tags.
            if (this.Request.TryGetQueryValue("type", out queryType))
            {
                switch (queryType)
                {
                    case "Published":
                        tagQuery = tagQuery.Where(tag => tag.IsPublished);
                        break;

                    case "Unpublished":
                        tagQuery = tagQuery.Where(tag => !tag.IsPublished);
                        break;
                }
            }

            // Paging and sorting parameters are read from the request by the builder, so the
            // filters above must already be on the query.
            var paginatedResult = await new PaginatedQueryBuilder<Tag>().WithSourceQuery(tagQuery)
                                                                        .WithRequest(this.Request)
                                                                        .ToResultAsync();

            return Ok(paginatedResult);
        }

        /// <summary>
        /// Handles "PUT" requests for updating existing tags
        /// </summary>
        /// <param name="tagDto">TagDto provided via the request body</param>
        /// <returns><see cref="HttpStatusCode.OK"/> and an updated tag object</returns>
        [HttpPut]
        [BipAuthorize(AllowedRoles = RoleTypes.Administrator | RoleTypes.TagManager)]
        public async Task<IHttpActionResult> UpdateTagAsync([FromBody]TagDto tagDto)
        {
            if (!this.ModelState.IsValid)
                return this.BadRequest("Invalid Data Provided");

            var xssResult = tagDto.IsXssSafe();
            if (!xssResult.IsSafe)
                return BadRequest($"Tag value contains potential cross-site scripting. {xssResult.Error}");

            // The utility is held in a local so the lookups below and the approval check share one
            // instance and context.
            var tagsUtility = this.TagsUtility;

            // Look for a tag with the ID provided in the DTO
            var relatedTag = await tagsUtility.GetTagByIdAsync(tagDto.Id);
            if (relatedTag == null)
                return this.NotFound();

            // Update the provided tag's value if it has been changed
            if (!relatedTag.Value.Equals(tagDto.Value))
            {
                // Look for a new tag with a duplicate name or the same ID
                var duplicateTag = await tagsUtility.GetTagByValueAsync(tagDto.Value);

                // A match on the tag's own ID is allowed, because the value lookup may find the
                // tag being edited.
                if (duplicateTag != null && duplicateTag.Id != relatedTag.Id)
                    return this.BadRequest("This name already exists");

                relatedTag.Value = tagDto.Value;
            }

            // Check whether this tag is being approved
            var isPublishing = !relatedTag.IsPublished && tagDto.IsPublished;

            // Update the tag's published status
            relatedTag.IsPublished = tagDto.IsPublished;

            // Changes are saved before notifying, so a failed save sends no notification and a
            // failed notification leaves the save in place.
            await this.db.SaveChangesAsync();

            // If this tag is being approved and was not created by an admin or tag manager,
            // i.e. it was user-generated, send a notification
            if (isPublishing && relatedTag.CreatedBy.HasValue
                    && !await tagsUtility.CheckApprovalPermissionsAsync(relatedTag.CreatedBy.Value))
            {
                await this.SendTagApprovedNotificationAsync(relatedTag);
            }

            // The request DTO is returned as sent, not values re-read from the database.
            return Ok(tagDto);
        }

        /// <summary>
        /// Handles "POST" requests for adding new tags
        /// </summary>
        /// <param name="tagDto">TagDto provided via the request body</param>
        /// <returns><see cref="HttpStatusCode.OK"/> and an added tag object</returns>
        [HttpPost]
        [BipAuthorize(AllowedRoles = RoleTypes.Administrator | RoleTypes.TagManager)]
        public async Task<IHttpActionResult> AddTagAsync([FromBody]TagDto tagDto)
        {
            if (!this.ModelState.IsValid)
                return this.BadRequest(this.ModelState);

            var xssResult = tagDto.IsXssSafe();
            if (!xssResult.IsSafe)
                return BadRequest($"Tag value contains potential cross-site scripting. {xssResult.Error}");

            // Look for an existing tag with the value provided in the DTO
            var relatedTag = await this.TagsUtility.GetTagByValueAsync(tagDto.Value);
            // Duplicate values are rejected before creation; the matching rules are those of
            // GetTagByValueAsync.
            if (relatedTag != null)
                return this.BadRequest("This tag already exists");

            var curUserId = this.GetUserId();

            // Create a new tag with the provided data
            tagDto = await this.TagsUtility.AddTagAsync(tagDto, curUserId);

            return Ok(tagDto);
        }

        /// <summary>
        /// Handles "GET" requests for the managed tag configuration
        /// </summary>
        /// <returns><see cref="HttpStatusCode.OK"/> and a <see cref="ManagedTagConfigurationDto"/></returns>
        [Route("Configuration")]
        [HttpGet]
        public async Task<IHttpActionResult> GetTagConfigurationAsync()
        {
            // This endpoint has no BipAuthorize attribute, unlike the update endpoint below.
            var dto = await new ManagedTagConfigurationDto().LoadFromDbAsync(this.db);
            return Ok(dto);
        }

        /// <summary>
        /// Handles "PUT" requests for updating managed tag configuration
        /// </summary>
        /// <param name="tagConfiguration">The tag configuration to save in the database</param>
        /// <returns><see cref="HttpStatusCode.OK"/></returns>
        [Route("Configuration")]
        [HttpPut]
        [BipAuthorize(AllowedRoles = RoleTypes.Administrator)]
        public async Task<IHttpActionResult> UpdateTagConfigurationAsync([FromBody] ManagedTagConfigurationDto tagConfiguration)
        {
            if (!this.ModelState.IsValid)
                return BadRequest("Provided Tag Configuration is invalid in its structure.");

            await tagConfiguration.SaveToDbAsync(this.db);
            // The configuration must be committed before the background task starts, because the
            // task reads it through its own context.
            await this.db.SaveChangesAsync();

            // Apply the new tag configuration in a background task
            new DatabaseTask(async context => await new ManagedTagsUtility(context, false).ApplyManagedTagSettingsAsync())
                .RunAsync();

            return Ok();
        }

        /// <summary>
        /// Handles "DELETE" requests for existing tags
        /// </summary>
        /// <returns><see cref="HttpStatusCode.NoContent"/></returns>
        [BipAuthorize(AllowedRoles = RoleTypes.Administrator | RoleTypes.TagManager)]
        [HttpDelete]
        public async Task<IHttpActionResult> DeleteTagAsync()
        {
            string tagValue;
            // A missing or empty TagValue is rejected before any database lookup.
            if (!this.Request.TryGetQueryValue("TagValue", out tagValue) || string.IsNullOrEmpty(tagValue))
                return this.NoTagValueResult;

            // Get the tag with the value provided
            var relatedTag = await this.TagsUtility.GetTagByValueAsync(tagValue);

            // Return NotFound if no tag with the provided value was found
            if (relatedTag == null)
                return this.NotFound();

            // Remove the related tag and return NoContent
            this.db.Tags.Remove(relatedTag);
            await this.db.SaveChangesAsync();
            // A successful delete returns 204 with no body.
            return NoContent();
        }

        /// <summary>
        /// Handles "GET" requests for a single existing tag
        /// </summary>
        /// <returns><see cref="HttpStatusCode.OK"/> and a tag</returns>
        [Route("single")]
        [HttpGet]
        public async Task<IHttpActionResult> GetSingleTagAsync()
        {
            string tagValue;
            // Same TagValue validation as delete. This endpoint has no BipAuthorize attribute.
            if (!this.Request.TryGetQueryValue("TagValue", out tagValue) || string.IsNullOrEmpty(tagValue))
                return this.NoTagValueResult;

            var relatedTag = await this.TagsUtility.GetTagByValueAsync(tagValue);
            if (relatedTag == null)
                return NotFound();

            // The entity itself is returned, not a DTO.
            return Ok(relatedTag);
        }

        #endregion
        #region Notification Helpers

        /// <summary>
        /// Sends a <see cref="TagApprovedNotification"/> for the <paramref name="relatedTag"/> provided
        /// </summary>
        /// <param name="relatedTag">The <see cref="Tag"/> the notification relates to</param>
        /// <returns>A task representing the notification being sent</returns>
        private async Task SendTagApprovedNotificationAsync(Tag relatedTag)
        {
            // The using block disposes the notification after sending, even if sending throws.
            using (var approvalNotification = new TagApprovedNotification(relatedTag))
            {
                await approvalNotification.SendNotificationsAsync();
            }
        }

        #endregion
    }
}
