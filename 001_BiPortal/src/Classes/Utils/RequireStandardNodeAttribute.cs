/*
 * Web API filter that authorizes a request only when the node is configured as Standard. The
 * user's identity is never checked, because the base IsAuthorized is not called, and an invalid
 * setting throws instead of denying.
 */
using System.Web.Http;
using System.Web.Http.Controllers;

namespace BiPortal.Classes.Utils
{
    public class RequireStandardNodeAttribute : AuthorizeAttribute
    {
        public override bool AllowMultiple => base.AllowMultiple;

        protected override bool IsAuthorized(HttpActionContext actionContext)
        {
            return NodeConfiguration.SystemInstanceValueStandard == NodeConfiguration.GetNodeConfiguration();
        }
    }
}
