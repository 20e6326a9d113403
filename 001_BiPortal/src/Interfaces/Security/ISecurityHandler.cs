/*
 * Authorization check made against a Web API action context.
 */
using System.Web.Http.Controllers;

namespace BiPortal.Interfaces.Security;

public interface ISecurityHandler
{
        bool IsAuthorized(HttpActionContext actionContext);
}
