/*
 * Lets administrators and glossary stewards list, delete and create API keys. A new key is saved
 * with ShowAuthKey set. Because of that flag, the next listing shows its real AuthKey, shows
 * "Hidden" for the other keys, and starts a background job that clears every ShowAuthKey flag.
 * Creating a key is refused when its name matches an existing key, ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using BiPortal.Classes.Utils;
using BiPortal.Models;
using BiPortal.Models.DTOs;
using BiPortal.Models.Entities;
using BiPortal.Models.Enums;

namespace BiPortal.Controllers.WebApiControllers
{
    public class ApiKeyController : BaseController
    {
        [HttpGet]
        [Route("api/apiKey")]
        [BipAuthorize(AllowedRoles = RoleTypes.Administrator | RoleTypes.GlossarySteward)]
        public async Task<IHttpActionResult> GetApiKeysAsync()
        {
            List<ApiKey> keys = await db.ApiKey.ToListAsync();
            // The response is projected before the cleanup starts, so keys still flagged in this
            // request show their real AuthKey this one time.
            List<ApiKeyDTO> result = keys.Select(x => new ApiKeyDTO
            {
                Id = x.Id,
                Name = x.Name,
                AuthKey = x.ShowAuthKey ? x.AuthKey : "Hidden",
                Expiry = x.ExpiryDate.ToString()
            }).ToList();

            // if any of the keys are flagged for show, anonymously launch task to reset
            if (keys.Any(k => k.ShowAuthKey))
            {
                // The callback works on the context it is handed, not on the request's db. Any
                // exception it raises is caught and dropped, so the listing response is not
                // affected.
                var cleanUpTask = new DatabaseTask(async cleanupDb =>
                {
                    try
                    {
                        foreach (var visibleKey in cleanupDb.ApiKey.Where(key => key.ShowAuthKey))
                        {
                            visibleKey.ShowAuthKey = false;
                        }

                        await cleanupDb.SaveChangesAsync();
                    }
                    catch (Exception)
                    {
                    }
                });
                // This call is not awaited, so the response returns without waiting for the flags
                // to be cleared.
                cleanUpTask.RunAsync();
            }
            return Ok(result);
        }

        // DELETE: api/apiKey/5
        [HttpDelete]
        [Route("api/apiKey/{id}")]
        [ResponseType(typeof(void))]
        [BipAuthorize(AllowedRoles = RoleTypes.Administrator | RoleTypes.GlossarySteward)]
        public async Task<IHttpActionResult> DeleteApiKey(int id)
        {
            // FindAsync looks the key up by primary key. An unknown id gives 404 and deletes
            // nothing.
            ApiKey apiKey = await db.ApiKey.FindAsync(id);
            if (apiKey == null)
            {
                return NotFound();
            }

            db.ApiKey.Remove(apiKey);
            await db.SaveChangesAsync();

            return Ok();
        }

        // POST: api/apiKey
        [HttpPost]
        [Route("api/apiKey")]
        [ResponseType(typeof(ApiKey))]
        [BipAuthorize(AllowedRoles = RoleTypes.Administrator | RoleTypes.GlossarySteward)]
        public async Task<IHttpActionResult> PostApiKey(ApiKeyDTO apiKey)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // Test whether Key already exists
            if (await TestApiKeyExistsAsync(apiKey))
                return BadRequest($"An Api Key already exists with this name.");

            // Passes tests, create the new key
            ApiKey newApiKey = new ApiKey
            {
                Id = apiKey.Id,
                Name = apiKey.Name,
                AuthKey = Encryption.Encrypt(apiKey.Name),
                Scopes = apiKey.Scopes.ParseEnum<ApiScope>(),
                ShowAuthKey = true,
                ExpiryDate = DateTime.UtcNow.AddYears(apiKey.Lifetime)
            };
            
            // The new key's AuthKey is the encrypted name, and its Scopes are parsed from the DTO
            // text into ApiScope. ExpiryDate counts Lifetime years from now in UTC; for example,
            // Lifetime 2 gives a date two years ahead. The response returns the full entity.
            db.ApiKey.Add(newApiKey);

            await db.SaveChangesAsync();

            return Ok(newApiKey);
        }

        private async Task<bool> TestApiKeyExistsAsync(ApiKeyDTO apiKey)
        {
            // Both sides are lower-cased, so "Sales" and "sales" count as the same name.
            string name = apiKey.Name.ToLower();
            return await db.ApiKey.AnyAsync(x => x.Name.ToLower() == name);
        }
    }
}
