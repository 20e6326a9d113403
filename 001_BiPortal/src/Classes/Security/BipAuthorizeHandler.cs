/*
 * Decides whether a Web API request may proceed, based on the caller's application roles. A
 * supplied base check runs first. If it passes, the user's roles come from the AppRoleFlag claim,
 * or from the AppRolesCache table keyed by the user's object id when that claim is absent. Those
 * roles are then matched against the roles this handler allows. CheckRoleFromDbAsync does the same
 * cache lookup for a set of ids, using a context the caller owns.
 */
using Serilog;
using System;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using System.Security.Claims;
using System.Security.Principal;
using System.Web.Http.Controllers;
using BiPortal.Models;
using BiPortal.Models.Enums;
using BiPortal.Models.Extensions;
using BiPortal.Interfaces.Security;
using BiPortal.Classes.DirectoryServices;
using BiPortal.Models.Entities;
using System.Collections.Generic;

namespace BiPortal.Classes.Security
{
    public class BipAuthorizeHandler : ISecurityHandler
    {

        /// <summary>
        /// Claim whose value is parsed as a RoleTypes value; when it is present, the database
        /// lookup is skipped.
        /// </summary>
        public const string AppRoleFlagClaimType = "AppRoleFlag";

        public RoleTypes AllowedRoles { get; private set; }
        private readonly Func<HttpActionContext, bool> baseAuthFunction;

        public BipAuthorizeHandler(RoleTypes allowedRoles, Func<HttpActionContext, bool> baseAuthFunction)
        {
            AllowedRoles = allowedRoles;
            this.baseAuthFunction = baseAuthFunction;
        }

        public bool IsAuthorized(HttpActionContext actionContext)
        {
            // The base check runs before the null test below, so it receives actionContext exactly
            // as passed.
            if (!baseAuthFunction(actionContext))
            {
                Log.Logger.Debug("Unauthorized request");
                return false;
            }

            if (actionContext == null)
            {
                throw new ArgumentNullException("httpContext");
            }

            RoleTypes userRoles = RoleTypes.None;

            IPrincipal userPrincipal = actionContext.RequestContext.Principal;
            ClaimsIdentity userIdentity = userPrincipal.Identity as ClaimsIdentity;
            var userRoleFlagClaim = userIdentity.Claims.FirstOrDefault(c => c.Type == AppRoleFlagClaimType);

            // Allowing no roles means any request that passed the base check is authorized.
            if (AllowedRoles == RoleTypes.None)
                return true;
            if (userRoleFlagClaim != null)
            {
                // The parse result is ignored: an unparsable claim leaves userRoles at the default
                // RoleTypes value, because TryParse sets it on failure.
                Enum.TryParse(userRoleFlagClaim.Value, out userRoles);
            }
            else
            {
                // No role claim: the roles are read from the database, which costs a query per request.
                userRoles = GetRolesFromDb(userIdentity);
            }

            var hasPermission = false;

            // The branches are tried in order. A user without roles is refused. AllowedRoles equal
            // to exactly Consumer|GlossaryReader admits any user with a role. Otherwise a Consumer
            // bit is checked before GlossaryReader, so Consumer|Administrator, for example, takes
            // the consumer path.
            if (userRoles == RoleTypes.None)
            {
                hasPermission = false;
            }
            else
            if (AllowedRoles == (RoleTypes.Consumer | RoleTypes.GlossaryReader))
            {
                hasPermission = true;
            }
            else if (AllowedRoles.Intersect(RoleTypes.Consumer))
            {
                // consumers are allowed
                hasPermission = userRoles.Intersect(RoleTypes.Consumer | RoleTypes.HelpdeskOperator | RoleTypes.Publisher | RoleTypes.Administrator | RoleTypes.TagManager);
            }
            else if (AllowedRoles.Intersect(RoleTypes.GlossaryReader))
            {
                // glossary readers are allowed
                hasPermission = userRoles.Intersect(RoleTypes.Administrator | RoleTypes.GlossarySteward | RoleTypes.GlossaryReader);
            }
            else
            {
                // When neither Consumer nor GlossaryReader is allowed, the user's roles must pass
                // the Intersect check against AllowedRoles directly.
                hasPermission = AllowedRoles.Intersect(userRoles);
            }

            return hasPermission;
        }

        public static RoleTypes GetRolesFromDb(ClaimsIdentity identity)
        {
            var userObjectId = identity.Claims.FirstOrDefault(c => c.Type == DirectoryServicesFactory.ObjectIdClaimType);
            if (userObjectId != null)
            {
                // Guid.Parse throws FormatException when the claim value is not a GUID.
                var userId = Guid.Parse(userObjectId.Value);
                using (var dbContext = new BiPortalDbContext())
                {
                    // Only the first cached row for the user is used; if there is no row, the
                    // result is None.
                    var appRole = dbContext.AppRolesCache.FirstOrDefault(x => x.UserId == userId);
                    if (appRole != null)
                        return appRole.AppRoleFlag;
                }
            }
            return RoleTypes.None;
        }

        public static async Task<bool> CheckRoleFromDbAsync(BiPortalDbContext dbContext, IEnumerable<Guid> objectIds, RoleTypes role)
        {
            // The id filter runs in the query and the Intersect check runs in memory over the
            // loaded rows; an empty id list yields false.
            var roles = await dbContext.AppRolesCache.Where(roleCache => objectIds.Contains(roleCache.UserId)).ToListAsync();
            return roles.Any(roleCache => roleCache.AppRoleFlag.Intersect(role));
        }
    }
}
