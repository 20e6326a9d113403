/*
 * Web API authorization filter that chooses one of two checks per request. Paths containing
 * "/external" are checked by API key against AllowedApiScopes; all other paths are checked against
 * AllowedRoles, together with the framework's own authorization check. Actions or controllers
 * marked AllowAnonymous skip both, and failures get the base class's unauthorized response.
 */
using BiPortal.Classes.Security;
using BiPortal.Interfaces.Security;
using BiPortal.Models.Enums;
using System;
using System.Linq;
using System.Web.Http.Controllers;
using System.Web.Http;

namespace BiPortal.Classes.Utils
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false)]
    public class SharedAuthAttribute : AuthorizeAttribute
    {
        public RoleTypes AllowedRoles { get; set; }
        public ApiScope AllowedApiScopes { get; set; }
        public override void OnAuthorization(HttpActionContext actionContext)
        {
            if (actionContext == null)
            {
                throw new ArgumentNullException("actionContext");
            }
            // AllowAnonymous on either the action or its controller ends authorization here.
            if (SkipAuthorization(actionContext))
            {
                return;
            }
            if (!IsAuthorized(actionContext))
            {
                HandleUnauthorizedRequest(actionContext);
            }
        }

        protected override bool IsAuthorized(HttpActionContext actionContext)
        {
            ISecurityHandler securityHandler = null;

            // Any URI whose path contains "/external", in any case, is treated as an API-key
            // request.
            if (actionContext.Request.RequestUri.AbsolutePath.ToUpper().Contains("/EXTERNAL"))
            {
                // Contains is used, not StartsWith, so "/api/externaldata" also takes this branch.
                securityHandler = new BipApiAuthKeyHandler(AllowedApiScopes);
            }
            else
            {
                // Passing IsBaseAuthorized lets the role handler include the base
                // AuthorizeAttribute check (authenticated principal plus the Users and Roles
                // properties).
                securityHandler = new BipAuthorizeHandler(AllowedRoles, IsBaseAuthorized);
            }

            return securityHandler.IsAuthorized(actionContext);
        }

        /// <summary>
        /// Wraps the protected base.IsAuthorized so it can be handed to another object as a
        /// delegate.
        /// </summary>
        private bool IsBaseAuthorized(HttpActionContext actionContext)
        {
            return base.IsAuthorized(actionContext);
        }

        private static bool SkipAuthorization(HttpActionContext actionContext)
        {
            System.Diagnostics.Contracts.Contract.Assert(actionContext != null);

            return actionContext.ActionDescriptor.GetCustomAttributes<AllowAnonymousAttribute>().Any() || actionContext.ControllerContext.ControllerDescriptor.GetCustomAttributes<AllowAnonymousAttribute>().Any();
        }
    }
}
