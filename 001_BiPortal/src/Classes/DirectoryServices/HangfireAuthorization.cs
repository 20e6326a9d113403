/*
 * Gates the Hangfire dashboard. A request passes only if its OWIN user is authenticated and has an
 * AppRoleFlag claim whose parsed flags Intersect reports as overlapping Administrator.
 */
using System.Security.Claims;
using BiPortal.Models;
using BiPortal.Models.Enums;
using Hangfire.Dashboard;
using Microsoft.Owin;
using System;
using System.Linq;
using BiPortal.Models.Extensions;

namespace BiPortal.Classes.DirectoryServices
{
    public class HangfireAuthorization : IDashboardAuthorizationFilter
    {
        public bool Authorize(DashboardContext context)
        {
            var owinContext = new OwinContext(context.GetOwinEnvironment());

            if (!owinContext.Authentication.User.Identity.IsAuthenticated)
                return false;

            var claimsIdentity = owinContext.Authentication.User.Identity as ClaimsIdentity;
          
            var adminRole = RoleTypes.Administrator;
            var userFlags = RoleTypes.None;

            //Get the current users affiliation flags

            var claim = claimsIdentity.Claims.FirstOrDefault(c => c.Type == "AppRoleFlag");

            // A user with no role-flag claim is refused before any parsing happens.
            if(claim == null)
                return false;


            // The parse result is not checked. On failure TryParse leaves userFlags at the enum's
            // zero value, and that value goes to Intersect as is.
            Enum.TryParse(claim.Value, out userFlags);

            if (adminRole.Intersect(userFlags))
                return true;

            return false;
        }
    }
}
