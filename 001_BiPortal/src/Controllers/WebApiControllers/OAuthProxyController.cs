/*
 * Stores OAuth proxy settings, hands out access tokens through them and lets administrators manage
 * them. Consumer actions load proxies through ApplyRequestFilters and get tokens from
 * GetNewOrCachedToken, returning any failure as a 400 with the exception message. Each action that
 * returns proxies blanks Password first. Create and update encrypt the password, and update, like
 * ClearAccessToken, empties the AccessToken, AccessTokenType and ExpiresOn fields. In PUT a blank
 * password keeps the stored one, so a proxy read from a GET can be sent back unchanged.
 */
using BiPortal.Classes.Utils;
using BiPortal.Models.Entities;
using BiPortal.Models.Enums;
using BiPortal.Models.Extensions;
using Microsoft.Graph;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;

namespace BiPortal.Controllers.WebApiControllers
{
    public class OAuthProxyController : BaseController
    {

        [HttpGet]
        [Route(template: "api/oauthproxy/accesstoken/{id}")]
        [ResponseType(typeof(string))]
        [BipAuthorize(AllowedRoles = RoleTypes.Consumer)]
        public async Task<IHttpActionResult> GetAccessToken(int id)
        {
            // ApplyRequestFilters narrows the proxies visible to this request, so a proxy outside
            // the filter gets the same 404 as one that does not exist.
            var oAuthProxy = await db.OAuthProxies.ApplyRequestFilters(Request).FirstOrDefaultAsync(x => x.Id == id);
            if (oAuthProxy == null) return NotFound();
            // Only proxies flagged ClientSideAccessible hand their token to the caller; the rest
            // get 400.
            if (!oAuthProxy.ClientSideAccessible) return BadRequest($"Token with Id of {id} cannot be called by client side code.");
            try
            {
                var token = await GetNewOrCachedToken(oAuthProxy);
                return Ok(token);
            }
            catch(Exception ex)
            {
                // The failure is logged with the proxy id, and its message goes back to the caller
                // as a 400.
                Log.Logger.Error(ex, "OAuth proxy get access token failure for token id {value}", oAuthProxy.Id);
                return BadRequest(ex.Message);
            }
        }

        [HttpGet]
        [Route(template: "api/oauthproxy/accesstoken/{id}/test")]
        [ResponseType(typeof(string))]
        [BipAuthorize(AllowedRoles = RoleTypes.Consumer)]
        public async Task<IHttpActionResult> TestAccessToken(int id)
        {
            // Unlike GetAccessToken there is no ClientSideAccessible check, and the token is not
            // returned; the caller only learns whether getting it worked.
            var oAuthProxy = await db.OAuthProxies.ApplyRequestFilters(Request).FirstOrDefaultAsync(x=>x.Id==id);
            if (oAuthProxy == null) return NotFound();
            try
            {
                var token = await GetNewOrCachedToken(oAuthProxy);
                return Ok();
            }
            catch (Exception ex)
            {
                Log.Logger.Error(ex, "OAuth proxy get access token failure for token id {value}", oAuthProxy.Id);
                return BadRequest(ex.Message);
            }
        }


        [HttpGet]
        [Route(template: "api/oauthproxy")]
        [ResponseType(typeof(List<OAuthProxy>))]
        [BipAuthorize(AllowedRoles = RoleTypes.Administrator)]
        public List<OAuthProxy> GetOauthProxies()
        {
            
            var items =  db.OAuthProxies.ApplyRequestFilters(Request).ToList();
            // Password is overwritten in memory only; this action never saves, so the stored value
            // is left as it was.
            items.ForEach(x=>x.Password = string.Empty);
            return items;
        }

        [HttpGet]
        [Route(template: "api/oauthproxy/assettype/")]
        [ResponseType(typeof(List<OAuthProxy>))]
        [BipAuthorize(AllowedRoles = RoleTypes.Consumer)]
        public async Task<IHttpActionResult> GetAssetTypeOauthProxies()
        {
            var id = 0;

            // The asset type id comes from the "Id" query value; if it is missing or not a number,
            // id stays 0 and the lookup runs for Id 0, giving 404 when no such asset type exists.
            if (Request.TryGetQueryValue(queryKey: "Id", queryVal: out string assetIdValue) && int.TryParse(s: assetIdValue, result: out var Id))
            {
                id = Id;
            }

            var assetType = await db.BIAssetTypes.ApplyRequestFilters(Request).FirstOrDefaultAsync(x => x.Id == id);
            if (assetType == null) return NotFound();
            var proxyIds = BIAssetType.ConvertOAuthProxyIds(assetType.OAuthProxyIds);
            // EF translates Contains on the in-memory id collection into an SQL IN list, so all
            // proxies are fetched in one query.
            var proxies = await db.OAuthProxies.ApplyRequestFilters(Request).Where(x=>proxyIds.Contains(x.Id)).ToListAsync();
            
            proxies.ForEach(x => x.Password = string.Empty);

            return Ok(proxies);
        }

        [ResponseType(typeof(OAuthProxy))]
        [HttpGet]
        [Route(template: "api/oauthproxy/{id}")]
        [BipAuthorize(AllowedRoles = RoleTypes.Administrator)]
        public async Task<IHttpActionResult> GetOauthProxy(Int32 id)
        {
            // FindAsync looks up by key without ApplyRequestFilters, so an administrator can read
            // any proxy.
            var proxy = await db.OAuthProxies.FindAsync(id);
            if (proxy == null)
            {
                return NotFound();
            }
            proxy.Password = string.Empty;
            return Ok(proxy);
        }

        [RequireStandardNode]
        [HttpPut]
        [Route(template: "api/oauthproxy")]
        [ResponseType(typeof(void))]
        [BipAuthorize(AllowedRoles = RoleTypes.Administrator)]
        public async Task<IHttpActionResult> PutOAuthProxy(OAuthProxy proxy)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // EntityExists runs a count query; an id with no row ends the request with 404 before
            // anything is attached.
            if (!EntityExists(proxy.Id))
            {
                return NotFound();
            }

            // The incoming password is encrypted before save; a blank value, as returned by the GET
            // endpoints, keeps the stored password.
            proxy.Password = string.IsNullOrEmpty(proxy.Password)
                ? await db.OAuthProxies.AsNoTracking().Where(x => x.Id == proxy.Id).Select(x => x.Password).FirstOrDefaultAsync()
                : Encryption.Encrypt(proxy.Password);
            // The token fields are reset on every edit so that a token obtained under the old
            // settings is not kept on the row.
            proxy.AccessToken = string.Empty;
            proxy.AccessTokenType = string.Empty;
            proxy.ExpiresOn = null;
            
            // The incoming object is attached and every property is marked modified, so every
            // column is overwritten with the request's values plus the password and token values
            // set above.
            db.Entry(proxy).State = EntityState.Modified;
            await db.SaveChangesAsync();
            return Ok();
        }

        [RequireStandardNode]
        [HttpPost]
        [Route(template: "api/oauthproxy")]
        [ResponseType(typeof(void))]
        [BipAuthorize(AllowedRoles = RoleTypes.Administrator)]
        public async Task<IHttpActionResult> PostOAuthProxy(OAuthProxy proxy)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }
            // Unlike PUT there is no fallback for a blank password; the value is encrypted as
            // given.
            proxy.Password = Encryption.Encrypt(proxy.Password);
            db.OAuthProxies.Add(proxy);
            await db.SaveChangesAsync();
            return Ok();
        }

        [RequireStandardNode]
        [HttpDelete]
        [Route(template: "api/oauthproxy/{id}")]
        [ResponseType(typeof(void))]
        [BipAuthorize(AllowedRoles = RoleTypes.Administrator)]
        public async Task<IHttpActionResult> DeleteOAuthProxy(Int32 id)
        {
            var proxy = await db.OAuthProxies.FindAsync(id);
            if (proxy == null)
            {
                return NotFound();
            }

            // The proxy is marked deleted and removed from the database by the save that follows.
            db.OAuthProxies.Remove(proxy);
            await db.SaveChangesAsync();
            return Ok();
        }

        [HttpPatch]
        [Route(template: "api/oauthproxy/cleartoken/{id}")]
        [ResponseType(typeof(void))]
        [BipAuthorize(AllowedRoles = RoleTypes.Administrator)]
        public async Task<IHttpActionResult> ClearAccessToken(int id)
        {
            // FindAsync returns a tracked entity, so the field changes below are written by
            // SaveChangesAsync without any explicit attach.
            var oAuthProxy = await db.OAuthProxies.FindAsync(id);
            if (oAuthProxy == null) return NotFound();
            oAuthProxy.AccessToken = string.Empty;
            oAuthProxy.AccessTokenType = string.Empty;
            oAuthProxy.ExpiresOn = null;
            await db.SaveChangesAsync();
            return Ok();
        }

        private bool EntityExists(Int32 id)
        {
            // Count above zero means at least one row has this id.
            return db.OAuthProxies.Count(x => x.Id == id) > 0;
        }
    }
}
