/*
 * Persists a user's claims and group list as JSON in one cache row per user. Later it rebuilds the
 * signed-in user, their groups or a single claim from that row. StoreClaimsAsync must have run for
 * a user before any reader. Every reader fetches the row with First, which throws
 * InvalidOperationException when no row exists. Each method opens its own database context and
 * disposes it in a finally block, so calls share no state. Every entry point takes the user id as
 * a string and throws from Guid.Parse when it is not a GUID.
 */
using System;
using System.Collections.Generic;
using BiPortal.Models.DTOs;
using System.Security.Claims;
using System.Threading.Tasks;
using BiPortal.Models;
using System.Linq;
using BiPortal.Models.Entities;
using Newtonsoft.Json;
using BiPortal.Models.Enums;


namespace BiPortal.Classes.DirectoryServices
{
    public class ClaimsCacheManagement
    {
        public static async Task StoreClaimsAsync(string userIdString, IEnumerable<Claim> claims, List<string> groups)
        {
            // Lazy projection of the claims into a serializable shape. It is enumerated only when
            // SerializeObject runs, in whichever branch below is taken.
            var cachedClaims = claims.Select(x => new CachedClaim
            {
                Type = x.Type,
                Value = x.Value,
                Issuer = x.Issuer,
                OriginalIssuer = x.OriginalIssuer,
            });

            // Declared outside the try so the finally block can dispose it even when Guid.Parse or
            // the query throws.
            BiPortalDbContext ctx = null;

            try
            {
                ctx = new BiPortalDbContext();
                var userId = Guid.Parse(userIdString);
                // Upsert keyed by user id. An existing row is overwritten in full, so any claims
                // or groups left out of this call are dropped from the cache.
                var user = ctx.UserClaimCache.FirstOrDefault(x => x.UserId == userId);

                if (user == null)
                {
                    user = new UserClaimCache
                    {
                        UserId = userId,
                        ClaimsString = JsonConvert.SerializeObject(cachedClaims),
                        Groups = JsonConvert.SerializeObject(groups),
                    };

                    ctx.UserClaimCache.Add(user);
                }
                else
                {
                    user.ClaimsString = JsonConvert.SerializeObject(cachedClaims);
                    user.Groups = JsonConvert.SerializeObject(groups);
                }

                // Nothing is written until this save, and both JSON fields change together.
                await ctx.SaveChangesAsync();
            }
            finally
            {
                ctx?.Dispose();
            }
        }

        public static CurrentUser GetSignedInUser(string userIdString, string nameClaimType, string emailClaimType, string upnClaimType, List<Guid> guids)
        {
            var userId = Guid.Parse(userIdString);

            BiPortalDbContext ctx = null;

            try
            {
                ctx = new BiPortalDbContext();
                var result = ctx.UserClaimCache.First(x => x.UserId == userId);
                var cachedClaims = JsonConvert.DeserializeObject<IEnumerable<CachedClaim>>(result.ClaimsString);

                // A user with no role row gets RoleTypes.None rather than an error.
                var protoRoles = ctx.AppRolesCache.FirstOrDefault(x => x.UserId == userId);

                // True when any term manager row's Audiences value is one of the supplied guids.
                // An empty list gives false.
                var isTermManager = ctx.TermManagers.Any(termManager => guids.Contains(termManager.Audiences));

                var config = UserConfig.GetUserConfig(ctx, userId);

                // Name, email and UPN claims are all required here, and a missing one makes First
                // throw. The overload that takes a secondary email type relaxes only the email.
                return new CurrentUser
                {
                    ObjectId = userIdString,
                    DisplayName = cachedClaims.First(x => x.Type == nameClaimType).Value,
                    Mail = cachedClaims.First(x => x.Type == emailClaimType).Value,
                    Upn = cachedClaims.First(x => x.Type == upnClaimType).Value,
                    Roles = protoRoles == null ? RoleTypes.None : protoRoles.AppRoleFlag,
                    Config = config,
                    IsTermManager = isTermManager
                };
            }
            finally
            {
                ctx?.Dispose();
            }
        }

        public static CurrentUser GetSignedInUser(string userIdString, string nameClaimType, string emailClaimType, string secondaryEmailClaimType, string upnClaimType, List<Guid> guids)
        {
            var userId = Guid.Parse(userIdString);

            BiPortalDbContext ctx = null;

            try
            {
                ctx = new BiPortalDbContext();
                var result = ctx.UserClaimCache.First(x => x.UserId == userId);
                var cachedClaims = JsonConvert.DeserializeObject<IEnumerable<CachedClaim>>(result.ClaimsString);

                var protoRoles = ctx.AppRolesCache.FirstOrDefault(x => x.UserId == userId);

                var isTermManager = ctx.TermManagers.Any(termManager => guids.Contains(termManager.Audiences));

                var config = UserConfig.GetUserConfig(ctx, userId);

                // Email falls back to the secondary claim type and then to an empty string, so
                // only name and UPN stay mandatory.
                var emailClaim = cachedClaims.FirstOrDefault(x => x.Type == emailClaimType);
                if (emailClaim == null)
                    emailClaim = cachedClaims.FirstOrDefault(x => x.Type == secondaryEmailClaimType);

                return new CurrentUser
                {
                    ObjectId = userIdString,
                    DisplayName = cachedClaims.First(x => x.Type == nameClaimType).Value,
                    Mail = emailClaim != null ? emailClaim.Value : string.Empty,
                    Upn = cachedClaims.First(x => x.Type == upnClaimType).Value,
                    Roles = protoRoles == null ? RoleTypes.None : protoRoles.AppRoleFlag,
                    Config = config,
                    IsTermManager = isTermManager
                };
            }
            finally
            {
                ctx?.Dispose();
            }
        }

        public static IEnumerable<string> GetSignedInUserGroups(string userIdString)
        {
            var userId = Guid.Parse(userIdString);

            BiPortalDbContext ctx = null;

            try
            {
                ctx = new BiPortalDbContext();
                var result = ctx.UserClaimCache.First(x => x.UserId == userId);
                // Returns the group list exactly as it was last stored by StoreClaimsAsync.
                var groups = JsonConvert.DeserializeObject<List<string>>(result.Groups);

                return groups;
            }
            finally
            {
                ctx?.Dispose();
            }
        }

        public static CachedClaim GetClaim(string userIdString, string claimType)
        {
            var userId = Guid.Parse(userIdString);

            BiPortalDbContext ctx = null;

            try
            {
                ctx = new BiPortalDbContext();
                var result = ctx.UserClaimCache.First(x => x.UserId == userId);
                var cachedClaims = JsonConvert.DeserializeObject<IEnumerable<CachedClaim>>(result.ClaimsString);

                // Null when the user has no claim of that type. If the type repeats, the first
                // stored match wins.
                return cachedClaims.FirstOrDefault(x => x.Type == claimType);
            }
            finally
            {
                ctx?.Dispose();
            }
        }
    }
}
