/*
 * Serves the portal's MVC pages. Index lets a user reach the main view only after three checks,
 * run in this order: a claim-cache record exists for the signed-in user, the user's role flag is
 * not None, and a licence is present. The first check that fails sends the user to its own page.
 * The role flag comes from the AppRoleFlag claim when that claim is present, and otherwise from
 * the AppRolesCache table; both lookups use the user's object id claim. Each database lookup opens
 * its own context and disposes it in a finally block. Error and Eula need no sign-in; every other
 * action needs an authenticated user.
 */
using System;
using System.Security.Claims;
using System.Linq;
using System.Web.Mvc;
using BiPortal.Classes.DirectoryServices;
using BiPortal.Classes.Licensing;
using BiPortal.Models;
using BiPortal.Models.Entities;
using BiPortal.Models.Enums;

namespace BiPortal.Controllers
{
    [Authorize]
    public class HomeController : Controller
    {
        /// <summary>
        /// The value of this claim is parsed as a RoleTypes name or number, for example
        /// "Administrator".
        /// </summary>
        private const string appRoleFlagClaimType = "AppRoleFlag";

        /// <summary>
        /// The catch-all route means any path under app/, such as app/reports/7, renders the same
        /// view as the root.
        /// </summary>
        [Route("")]
        [Route("app/{*url}")]
        public ActionResult Index()
        {
            var identity = (System.Security.Claims.ClaimsIdentity)User.Identity;

            // A missing cache record is reported as an invalid session before role access or the
            // licence are checked, so it takes priority over both.
            if (!HasCachedClaim(identity))
                return Redirect("/Account/InvalidSession");

            if (!HasAccess(identity))
                return Redirect("/Home/NoAccess");

            if (!LicenseValidator.HasLicence())
                return Redirect("/Home/ActivateLicense");

            return View();
        }

        [Route("Home/ActivateLicense")]
        public ActionResult ActivateLicense()
        {
            return View();
        }

        [Route("Home/NoAccess")]
        public ActionResult NoAccess()
        {
            return View();
        }

        [AllowAnonymous]
        [Route("Home/Error")]
        public ActionResult Error()
        {
            return View();
        }

        [AllowAnonymous]
        [Route("Home/Eula")]
        public ActionResult Eula()
        {
            return View();
        }

        private bool HasCachedClaim(ClaimsIdentity identity)
        {
            var hasCached = false;
            // When the directory setup does not use cached claims, the check passes without
            // querying the database.
            if (!DirectoryServicesFactory.ShouldHaveCachedClaims)
                return true;

            BiPortalDbContext db = null;
            try
            {
                // With no object id claim the method returns false. A claim value that is not a
                // Guid makes Guid.Parse throw.
                var objectIdClaim = identity.Claims.FirstOrDefault(c => c.Type == DirectoryServicesFactory.ObjectIdClaimType);
                if (objectIdClaim != null)
                {
                    var userId = Guid.Parse(objectIdClaim.Value);
                    db = new BiPortalDbContext();
                    UserClaimCache claimCache = db.UserClaimCache.FirstOrDefault(x => x.UserId == userId);
                    hasCached = claimCache != null;
                }
            }
            finally
            {
                if (db != null)
                    db.Dispose();
            }

            return hasCached;
        }

        private bool HasAccess(ClaimsIdentity identity)
        {
            RoleTypes appRoleFlag = RoleTypes.None;
            var appRoleFlagClaim = identity.Claims.FirstOrDefault(c => c.Type == appRoleFlagClaimType);
            if (appRoleFlagClaim != null)
            {
                // The return of TryParse is ignored. A failed parse leaves the enum's default
                // value in appRoleFlag, and that value is what gets compared to None.
                Enum.TryParse(appRoleFlagClaim.Value, out appRoleFlag);
            }
            else
            {

                // The cached role flag is used only when no claim carries one.
                appRoleFlag = GetRolesFromDb(identity);
            }

            return appRoleFlag != RoleTypes.None;
        }

        private RoleTypes GetRolesFromDb(ClaimsIdentity identity)
        {
            BiPortalDbContext db = null;
            try {
                var objectIdClaim = identity.Claims.FirstOrDefault(c => c.Type == DirectoryServicesFactory.ObjectIdClaimType);
                if (objectIdClaim != null)
                {
                    var userId = Guid.Parse(objectIdClaim.Value);
                    db = new BiPortalDbContext();
                    AppRoleCache appRoleCache = db.AppRolesCache.FirstOrDefault(x => x.UserId == userId);
                    if (appRoleCache != null)
                    {
                        return appRoleCache.AppRoleFlag;
                    }
                }
            }
            finally
            {
                if (db != null)
                    db.Dispose();
            }

            // Reached when there is no object id claim or no cache row for the user.
            return RoleTypes.None;
        }
    }
}
