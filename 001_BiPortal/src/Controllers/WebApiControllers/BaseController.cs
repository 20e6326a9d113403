using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using BiPortal.Classes.DirectoryServices;
using BiPortal.Classes.Utils;
using BiPortal.Models;
using BiPortal.Models.Entities;
using BiPortal.Models.Enums;
using Microsoft.IdentityModel.Clients.ActiveDirectory;

namespace BiPortal.Controllers.WebApiControllers
{
    /// <summary>
    /// Base class for Web API controllers
    /// </summary>
    [HostAuthentication("OAuth2Bearer")]
    public class BaseController : ApiController
    {
        #region fields

        /// <summary>
        /// The database
        /// </summary>
        protected BiPortalDbContext db = new BiPortalDbContext();
        protected UsageLogDetails log = new UsageLogDetails();
        #endregion

        #region Methods where other than private
        /// <summary>
        /// Gets the current user's ID
        /// </summary>
        /// <returns>
        /// A GUID
        /// </returns>
        protected Guid GetUserId()
        {
            IDirectoryActions actions = DirectoryServicesFactory.GetActions();

            return actions.GetCurrentUserId();
        }
        /// <summary>
        /// Determines whether current user has Administrator Access.
        /// </summary>
        /// <returns>
        /// true if have Administrator Access; otherwise, false
        /// </returns>
        protected bool IsAdmin()
        {
            return BipAuthorize.CurUserInRole(RoleTypes.Administrator);
        }
        /// <summary>
        /// Determines whether current user has Help Desk Operator or Administrator Access.
        /// </summary>
        /// <returns>
        ///   true if current user has Help Desk Operator or Administrator Access; otherwise, false.
        /// </returns>
        protected bool IsAdminOrHelpDeskOperator()
        {
            // Both role flags are combined into a single value and checked in one call.
            return BipAuthorize.CurUserInRole(RoleTypes.HelpdeskOperator | RoleTypes.Administrator);
        }
        /// <summary>
        /// Gets an list of all globally unique identifiers (GUIDs) that are assigned to user and 
        /// to any groups of which the user is a transitive member.
        /// </summary>
        /// <returns>list of object identifiers</returns>
        protected async Task<List<String>> GetObjectIds()
        {
            IDirectoryActions dActions = DirectoryServicesFactory.GetActions();

            List<String> result = await dActions.GetSignedInObjectIds();

            return result;
        }

        /// <summary>
        /// Same lookup as GetObjectIds, but returns the identifiers as GUIDs.
        /// </summary>
        protected async Task<List<Guid>> GetObjectGuids()
        {
            IDirectoryActions dActions = DirectoryServicesFactory.GetActions();

            List<Guid> result = await dActions.GetSignedInObjectGuids();

            return result;
        }
        #endregion
        #region Methods where protectd
        /// <summary>
        /// Releases unmanaged resources and optionally releases managed resources.
        /// </summary>
        /// <param name="disposing">true to release both managed and unmanaged resources; false to release only unmanaged resources.</param>
        protected override void Dispose(bool disposing)
        {
            // The db context is released only on an explicit dispose, not from a finalizer.
            if (disposing)
            {
                db.Dispose();
            }
            base.Dispose(disposing);
        }
        /// <summary>
        /// Gets the new or cached token.
        /// </summary>
        /// <param name="oAuthProxy">The o authentication proxy.</param>
        /// <exception cref="System.Exception">Null authentication result</exception>
        protected async Task<string> GetNewOrCachedToken(OAuthProxy oAuthProxy)
        {
            // A valid cached token is returned without contacting the authority or writing to the
            // database.
            if (oAuthProxy.HasValidCachedToken)
            {
                return oAuthProxy.AccessToken;
            }

            // The password is kept encrypted on the proxy and is decrypted only to build this
            // credential.
            var userCredential =
                new UserPasswordCredential(oAuthProxy.Username, Encryption.Decrypt(oAuthProxy.Password));

            var authenticationContext = new AuthenticationContext(oAuthProxy.AuthorityUri);

            var authenticationResult =
                await authenticationContext.AcquireTokenAsync(oAuthProxy.ResourceUri, oAuthProxy.AppId, userCredential);

            // Throwing here leaves the proxy's stored token fields unchanged, so nothing is saved
            // for a failed request.
            if (authenticationResult == null)
            {
                throw new Exception("Null authentication result");
            }

            // All three fields are set together so the cached token, its type and its expiry
            // always describe the same grant.
            oAuthProxy.AccessToken = authenticationResult.AccessToken;
            oAuthProxy.AccessTokenType = authenticationResult.AccessTokenType;
            oAuthProxy.ExpiresOn = authenticationResult.ExpiresOn;

            // Saves the new token fields so the next call can reuse them through
            // HasValidCachedToken; this only stores them when oAuthProxy was loaded through this
            // controller's db.
            await db.SaveChangesAsync();

            return authenticationResult.AccessToken;
        }
        /// <summary>
        /// The NoContent result
        /// </summary>
        protected IHttpActionResult NoContent() => StatusCode(HttpStatusCode.NoContent);
        #endregion
    }
}
