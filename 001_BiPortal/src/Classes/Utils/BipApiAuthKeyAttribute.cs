/*
 * Web API authorization filter that admits a request only when a BipApiAuthKeyHandler, built with
 * this attribute's AllowedApiScopes, accepts it. Otherwise it sets the base class's unauthorized
 * response.
 */
using BiPortal.Classes.Security;
using BiPortal.Models.Enums;
using System;
using System.Web.Http;
using System.Web.Http.Controllers;

namespace BiPortal.Classes.Utils
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false)]
    public class BipApiAuthKeyAttribute : AuthorizeAttribute
    {
        public ApiScope AllowedApiScopes { get; set; }

        /// <summary>
        /// No AllowAnonymous check is made here, so the key handler runs for every request the
        /// attribute covers.
        /// </summary>
        public override void OnAuthorization(HttpActionContext actionContext)
        {
            if (actionContext == null)
            {
                throw new ArgumentNullException("actionContext");
            }
            if (!IsAuthorized(actionContext))
            {
                HandleUnauthorizedRequest(actionContext);
            }
        }

        protected override bool IsAuthorized(HttpActionContext actionContext)
        {
            // A new handler is built for each check.
            return new BipApiAuthKeyHandler(AllowedApiScopes).IsAuthorized(actionContext);
        }
    }
}
