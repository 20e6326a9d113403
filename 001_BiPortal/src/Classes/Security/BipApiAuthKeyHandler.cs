/*
 * Authorizes a Web API request by its API key. The first value of the ApiKey header is matched
 * against stored keys. An unexpired match passes when this handler's scopes and the key's scopes
 * pass the Intersect check. A missing header, an unknown key or an expired key all yield false.
 */
using BiPortal.Interfaces.Security;
using BiPortal.Models;
using BiPortal.Models.Enums;
using BiPortal.Models.Extensions;
using System;
using System.Linq;
using System.Web.Http.Controllers;

namespace BiPortal.Classes.Security
{
    public class BipApiAuthKeyHandler : ISecurityHandler
    {
        private readonly ApiScope allowedScopes;

        public BipApiAuthKeyHandler(ApiScope allowedApiScopes)
        {
            allowedScopes = allowedApiScopes;
        }

        public bool IsAuthorized(HttpActionContext actionContext)
        {
            if (actionContext == null)
            {
                throw new ArgumentNullException("httpContext");
            }

            using (var dbContext = new BiPortalDbContext())
            {
                var request = actionContext.Request;
                var headers = request.Headers;

                if  (headers.Contains(ApiAuthKeyConstants.API_KEY_HEADER))
                {
                    // Only the first header value is used; any further ApiKey values are ignored.
                    var apiKey = headers.GetValues(ApiAuthKeyConstants.API_KEY_HEADER).First();

                    var keyEntity = dbContext.ApiKey.FirstOrDefault(x => x.AuthKey == apiKey);

                    if (keyEntity != null)
                    {
                        var now = DateTime.UtcNow;
                        // Compare is non-negative when the expiry is at or after the current UTC
                        // time, so a key that expires at exactly this instant still passes.
                        var keyExpired = DateTime.Compare(keyEntity.ExpiryDate, now);

                        if (keyExpired >= 0)
                        {
                            return allowedScopes.Intersect(keyEntity.Scopes);
                        }
                    }
                }
            }

            return false;
        }
    }
}
