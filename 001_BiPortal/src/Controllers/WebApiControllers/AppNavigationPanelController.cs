/*
 * Serves the navigation panel links through a Web API: anyone with a reader role can list them,
 * and administrators can add, edit, reorder and delete them. Links are read sorted by their stored
 * Order. Administrators see every link, while other users see only links whose audience is empty
 * or names one of their object ids. Audience is stored on the entity as a JSON string array and
 * converted to and from a list of strings on the DTO at each boundary. New links get an Order
 * equal to the current row count, and the order endpoint rewrites Order from each link's position
 * in the posted list.
 */
using BiPortal.Classes.Utils;
using BiPortal.Models.DTOs;
using BiPortal.Models.Entities;
using BiPortal.Models.Enums;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Http;

namespace BiPortal.Controllers.WebApiControllers
{
    [RoutePrefix("api/AppNavigationPanel")]
    public class AppNavigationPanelController : BaseController
    {
        [HttpGet]
        [BipAuthorize(AllowedRoles = RoleTypes.Consumer | RoleTypes.GlossaryReader)]
        public async Task<IHttpActionResult> GetAppNavigationPanelData()
        {
            var appNavigationPanelData = await db.AppNavigationPanels.OrderBy(appNavigationPanel => appNavigationPanel.Order).ToListAsync();
            // Ids become strings so they can be matched against the audience entries by exact,
            // case-sensitive string equality. Guid.ToString() gives the lowercase hyphenated form,
            // so audience entries must be stored in that form. The sequence is lazy and is rebuilt
            // on each Contains call.
            var objectGuids = (await GetObjectGuids()).Select(guid => guid.ToString());

            // Administrators get every link, with no audience filtering.
            if (IsAdmin())
            {
                return Ok(appNavigationPanelData.Select((AppNavigationPanel data) =>
                {
                    return new AppNavigationPanelDto
                    {
                        Audience = JsonConvert.DeserializeObject<List<string>>(data.Audience),
                        Icon = data.Icon,
                        Id = data.Id,
                        InNewTab = data.InNewTab,
                        Name = data.Name,
                        Url = data.Url,
                    };
                }));
            }

            var filteredAppNavigationPanelData = appNavigationPanelData.Where((AppNavigationPanel data) =>
            {
                var audience = JsonConvert.DeserializeObject<List<string>>(data.Audience);

                // A stored "[]" or "null" deserializes to an empty list or null, so that link is
                // shown to every user.
                if (audience == null || audience.Count == 0)
                {
                    return true;
                }

                // One matching id among the audience entries is enough to show the link.
                return audience.Any((aud) => objectGuids.Contains(aud));
            });

            return Ok(filteredAppNavigationPanelData.Select((AppNavigationPanel data) =>
            {
                return new AppNavigationPanelDto
                {
                    Audience = JsonConvert.DeserializeObject<List<string>>(data.Audience),
                    Icon = data.Icon,
                    Id = data.Id,
                    InNewTab = data.InNewTab,
                    Name = data.Name,
                    Url = data.Url,
                };
            }));
        }

        [HttpPost]
        [BipAuthorize(AllowedRoles = RoleTypes.Administrator)]
        public async Task<IHttpActionResult> PostAppNavigationPanelData(AppNavigationPanelDto appNavigationPanelData)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // All rows are loaded only to count them. With three links holding Order 0 to 2, the
            // new link gets Order 3 and lands at the end.
            var existingAppNavigationPanelData = await db.AppNavigationPanels.ToListAsync();

            // A null Audience on the DTO is serialized as "null", which the read path treats as
            // visible to everyone.
            db.AppNavigationPanels.Add(new AppNavigationPanel
            {
                Id = appNavigationPanelData.Id,
                Icon = appNavigationPanelData.Icon,
                Name = appNavigationPanelData.Name,
                InNewTab = appNavigationPanelData.InNewTab,
                Url = appNavigationPanelData.Url,
                Audience = JsonConvert.SerializeObject(appNavigationPanelData.Audience) ?? "[]",
                Order = existingAppNavigationPanelData == null ? 0 : existingAppNavigationPanelData.Count()
            });
            await db.SaveChangesAsync();

            // Returns the posted DTO as received, not a copy reread from the database.
            return Ok(appNavigationPanelData);
        }

        [HttpPut]
        [BipAuthorize(AllowedRoles = RoleTypes.Administrator)]
        public async Task<IHttpActionResult> PutAppNavigationPanelData(AppNavigationPanelDto updatedAppNavigationPanelData)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            var existingAppNavigationPanel = await db.AppNavigationPanels.FirstOrDefaultAsync(anp => anp.Id == updatedAppNavigationPanelData.Id);

            if (existingAppNavigationPanel == null)
            {
                return NotFound();
            }
            // Order is left untouched here; only the order endpoint changes it.
            existingAppNavigationPanel.Icon = updatedAppNavigationPanelData.Icon;
            existingAppNavigationPanel.Audience = JsonConvert.SerializeObject(updatedAppNavigationPanelData.Audience) ?? "[]";
            existingAppNavigationPanel.Name = updatedAppNavigationPanelData.Name;
            existingAppNavigationPanel.Url = updatedAppNavigationPanelData.Url;
            existingAppNavigationPanel.InNewTab = updatedAppNavigationPanelData.InNewTab;

            await db.SaveChangesAsync();

            return Ok(updatedAppNavigationPanelData);
        }

        [HttpPut]
        [Route("order")]
        [BipAuthorize(AllowedRoles = RoleTypes.Administrator)]
        public async Task<IHttpActionResult> PutAppNavigationPanelDataInOrder([FromBody] List<AppNavigationPanelDto> updatedAppNavigationPanels)
        {
            if (!ModelState.IsValid) return BadRequest(ModelState);

            var existingAppNavigationPanels = await db.AppNavigationPanels.DefaultIfEmpty().ToListAsync();
            if (existingAppNavigationPanels == null) return BadRequest("Could not retrieve Application Navigation Panels");

            // Each posted link gets its list index as Order. Posting ids [7, 3] gives link 7 Order
            // 0 and link 3 Order 1. Rows left out of the list keep their previous Order.
            for (int i = 0; i < updatedAppNavigationPanels.Count; i++)
            {
                var existingAppNaviagtionPanel = existingAppNavigationPanels.FirstOrDefault((existingAppNavigationPanel) => existingAppNavigationPanel.Id == updatedAppNavigationPanels[i].Id);
                // An unknown id throws before SaveChangesAsync, so none of the reorder is saved.
                if (existingAppNaviagtionPanel == null) throw new Exception("Could not get the existing application navigation pannel.");
                existingAppNaviagtionPanel.Order = i;
            }

            await db.SaveChangesAsync();

            return Ok();
        }

        [HttpDelete]
        [Route("{id:int}")]
        [BipAuthorize(AllowedRoles = RoleTypes.Administrator)]
        public async Task<IHttpActionResult> DeleteAppNavigationPanelData(int Id)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // The id route segment binds to the Id parameter.
            var appNavigationPanelItem = await db.AppNavigationPanels.FirstOrDefaultAsync(anp => anp.Id == Id);

            if (appNavigationPanelItem == null)
            {
                return NotFound();
            }
            // The other rows keep their Order values, which leaves a gap until the next reorder.
            db.AppNavigationPanels.Remove(appNavigationPanelItem);

            await db.SaveChangesAsync();

            return Ok();
        }
    }
}
