/*
 * Serves draft-area endpoints grouped under the api/DraftAreas prefix. Consumers read the draft
 * areas allowed to them, and administrators list, create, rename, re-assign audiences and delete
 * them. Reads are delegated to DraftAreaManagement and shaped by DraftAreaDto.FromEntities, while
 * writes go straight through the db context inherited from BaseController. On update, the stored
 * audiences are removed before the newly parsed list is attached. Deleting an area moves its BI
 * assets and source systems onto the default draft area, and the default area itself cannot be
 * deleted.
 */
using BiPortal.Classes.Utils;
using BiPortal.Models;
using BiPortal.Models.DTOs;
using BiPortal.Models.Entities;
using BiPortal.Models.Enums;
using BiPortal.Models.Extensions;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;

namespace BiPortal.Controllers.WebApiControllers
{
    [RoutePrefix("api/DraftAreas")]
    public class DraftAreasController : BaseController
    {
        /// <summary>
        /// On a control node the list comes from GetAllowedDraftAreaForControlNodeAsync, which
        /// ignores both the caller's object ids and the query flag; otherwise both are passed to
        /// GetAllowedDraftAreasAsync.
        /// </summary>
        [HttpGet]
        [BipAuthorize(AllowedRoles = RoleTypes.Consumer)]
        public async Task<IHttpActionResult> GetDraftAreasData()
        {
            // Get ids of group and roles of the current user
            List<Guid> objectIds = await this.GetObjectGuids();

            // Get the query param showing if the user needs only the draft area that has content or all of them
            bool getAllDraftAreasQueryVal = false;

            // The flag stays false when getAllDraftAreas is missing or is not a boolean:
            // "?getAllDraftAreas=yes" leaves it false, while "true" or "True" sets it.
            if (Request.TryGetQueryValue("getAllDraftAreas", out string getAllValue) && bool.TryParse(getAllValue, out bool getAll))
                getAllDraftAreasQueryVal = getAll;

            // Get Draft Areas and return
            if (NodeConfiguration.IsControl)
            {
                return Ok(DraftAreaDto.FromEntities(await DraftAreaManagement.GetAllowedDraftAreaForControlNodeAsync(db)));
            }
            else
            {
                return Ok(DraftAreaDto.FromEntities(await DraftAreaManagement.GetAllowedDraftAreasAsync(db, objectIds, getAllDraftAreasQueryVal)));
            }
        }

        [HttpGet]
        [Route("configuration")]
        [BipAuthorize(AllowedRoles = RoleTypes.Administrator)]
        [ResponseType(typeof(DraftAreaDto[]))]
        public async Task<IHttpActionResult> GetDraftAreasConfigData()
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            IList<DraftArea> draftAreas = await DraftAreaManagement.GetAllDraftAreasAsync(db);

            // Only a null result gives 400; an empty list still returns 200 with an empty array.
            if (draftAreas == null)
                return BadRequest("Could not retrieve any draft areas.");

            return Ok(DraftAreaDto.FromEntities(draftAreas));
        }

        [HttpPost]
        [BipAuthorize(AllowedRoles = RoleTypes.Administrator)]
        public async Task<IHttpActionResult> PostDraftAreaData(DraftAreaDto draftArea)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // Check is draft area with this name already exists
            DraftArea existingDraftArea = await db.DraftAreas
                                            .FirstOrDefaultAsync(da => string.Equals(da.Name, draftArea.Name));
            // A duplicate name is rejected before any source system is looked up or anything is
            // written.
            if (existingDraftArea != null)
                return BadRequest("Draft Area with this name already exists");

            // Get current source system
            SourceSystem relatedSourceSystem = await db.SourceSystems
                                                    .FirstAsync(x => x.Type == ConnectorTypes.Internal.ToString());

            // Create draft area
            DraftArea currentDraftArea = new DraftArea()
            {
                Name = draftArea.Name,
                SourceSystemId = relatedSourceSystem.Id,
                DraftAreaAudiences = _DraftAreasDtoToEntity(draftArea.Audiences),
                IsDefault = false
            };

            // Save new draft area
            db.DraftAreas.Add(currentDraftArea);
            // The new area is linked to the first Internal source system and is never the default;
            // its audiences are inserted by this same save.
            await db.SaveChangesAsync();

            // Returns the entity itself, carrying the Id generated by the save, rather than a DTO.
            return Ok(currentDraftArea);
        }

        [HttpPut]
        [BipAuthorize(AllowedRoles = RoleTypes.Administrator)]
        public async Task<IHttpActionResult> PutDraftAreaData(DraftAreaDto draftArea)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            DraftArea existingDraftArea = await db.DraftAreas.FirstOrDefaultAsync(da => da.Id == draftArea.Id);

            if (existingDraftArea == null)
                return NotFound();

            // check is the name has changed
            if (!string.Equals(existingDraftArea.Name, draftArea.Name))
            {
                // The uniqueness check runs only when the name actually changes, so resubmitting
                // an area under its current name passes.
                DraftArea sameNameDraftArea = await db.DraftAreas.FirstOrDefaultAsync(da => string.Equals(da.Name, draftArea.Name));
                if (sameNameDraftArea != null)
                    return BadRequest("Draft Area with this name already exists");

                existingDraftArea.Name = draftArea.Name;
                // The rename is committed on its own save before the audiences are handled, so a
                // later failure in audience parsing leaves the new name stored.
                await db.SaveChangesAsync();
            }


            // Audience strings are parsed before any removal, so a malformed id throws here while
            // the stored audiences are still intact.
            List<DraftAreaAudience> draftAreaAudiences =  _DraftAreasDtoToEntity(draftArea.Audiences);
            // Existing audience rows are deleted and saved first, so after the final save the area
            // holds exactly the posted audiences.
            await _RemoveDraftAreaAudience(draftArea.Id, draftAreaAudiences);

            existingDraftArea.DraftAreaAudiences = draftAreaAudiences;
            await db.SaveChangesAsync();

            // Echoes the incoming DTO unchanged.
            return Ok(draftArea);
        }

        [HttpDelete]
        [Route("{id:int}")]
        [BipAuthorize(AllowedRoles = RoleTypes.Administrator)]
        public async Task<IHttpActionResult> DeleteDraftAreaData(int id)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            DraftArea relatedDraftArea = await db.DraftAreas
                                            .Include(da => da.BIAssets)
                                            .Include(da => da.DraftAreaAudiences)
                                            .Include(da => da.SourceSystems)
                                            .FirstOrDefaultAsync(da => da.Id == id);

            if(relatedDraftArea == null)
                return NotFound();

            // Get default draft area
            DraftArea defaultDraftArea = await DraftArea.GetDefaultDraftAreaAsync(db);

            // Compared by Id, so the default area is protected whatever name it has.
            if (defaultDraftArea.Id == relatedDraftArea.Id)
                return BadRequest("The default draft area cannot be deleted.");

            // Update foreign keyes in all related enteties (bi assets, source systems)
            foreach (BIAsset asset in relatedDraftArea.BIAssets)
            {
                // BIAssets and SourceSystems are available here because of the Include calls
                // above; re-pointing them to the default area keeps them from being orphaned, and
                // the whole move is committed with the delete in one save.
                asset.DraftAreaId = defaultDraftArea.Id;
            }

            foreach (SourceSystem sourceSystem in relatedDraftArea.SourceSystems)
            {
                sourceSystem.DraftAreaId = defaultDraftArea.Id;
            }

            // Remove draft area from database
            db.DraftAreas.Remove(relatedDraftArea);
            await db.SaveChangesAsync();

            return Ok();
        }
        #region helper methods
        /// <summary>
        /// Each string must be in a format accepted by new Guid(string), or a FormatException is
        /// thrown; a null list fails on Select. Duplicate strings give duplicate entries. Every
        /// audience gets SourceSystemId 1, and its link to a draft area comes from the navigation
        /// collection it is assigned to.
        /// </summary>
        private List<DraftAreaAudience> _DraftAreasDtoToEntity(List<string> audienceIds)
        {
            List<DraftAreaAudience> draftAreaAudienceList = new List<DraftAreaAudience>();
            List<Guid> audiences = audienceIds.Select(daa => new Guid(daa)).ToList();
            foreach (var daa in audiences) 
            {
                draftAreaAudienceList.Add(new DraftAreaAudience()
                    {
                        Audience = daa,
                        SourceSystemId = 1
                    }
                );
            }
            return draftAreaAudienceList;
        }

        /// <summary>
        /// Deletes every audience row stored for draftAreaId and commits at once; the Where query
        /// is deferred and only runs when RemoveRange enumerates it.
        /// </summary>
        private async Task _RemoveDraftAreaAudience(int draftAreaId, List<DraftAreaAudience> newDaa)
        {
            var existingAudiences = db.DraftAreaAudiences
                               .Where(daa => daa.DraftAreaId == draftAreaId);

            if(existingAudiences != null)
            {
                db.DraftAreaAudiences.RemoveRange(existingAudiences);
                await db.SaveChangesAsync(); 
            }
        }
        #endregion
    }
}
