/*
 * Grants and caches application roles stored in the database. CheckFirstTimeAdmin gives the
 * Administrator role to the given user, but only while no role audience rows exist at all, so the
 * first caller sets up administration. SetupUserCache collects the roles linked to the user and to
 * the user's groups, folds them into one RoleTypes flag value, writes that value to the user's
 * single cache row and returns it. Each method opens its own context and disposes it in a finally
 * block, even when an exception is thrown.
 */
using BiPortal.Models;
using BiPortal.Models.Entities;
using BiPortal.Models.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace BiPortal.Classes.Utils
{
    public class AppRoleManagement
    {
        internal static async Task CheckFirstTimeAdmin(string userId)
        {
            BiPortalDbContext ctx = null;
            
            try
            {
                ctx = new BiPortalDbContext();

                // Runs only while the audience table is empty; any existing assignment, for any
                // role, turns this off.
                if (ctx.AppRoleAudiences.Count() == 0)
                {
                    // Assign this user with Administrator rights
                    var displayName = RoleTypes.Administrator.ToString();
                    // The role is found by a display name equal to the enum member name; if no row
                    // has that exact name, the exception below is thrown and nothing is saved.
                    var adminRole = ctx.AppRoles.Where(x => x.DisplayName == displayName).FirstOrDefault();
                    if (adminRole == null)
                        throw new Exception("Could not find Administrator role");

                    // Guid.Parse throws a FormatException for a userId that is not a GUID, before
                    // anything is added.
                    var audience = new AppRoleAudience()
                    {
                        AppRoleId = adminRole.Id,
                        ObjectId = Guid.Parse(userId)
                    };

                    ctx.AppRoleAudiences.Add(audience);
                    await ctx.SaveChangesAsync();
                }
            }
            finally
            {
                if (ctx != null)
                    ctx.Dispose();
            }
            
        }

        internal static async Task<RoleTypes> SetupUserCache(List<string> groupIds, string userIdString)
        {
            BiPortalDbContext ctx = null;
            
            // Ids are parsed before a context is created, so a malformed id fails early. The
            // user's own id is added so that roles given directly to the user count alongside
            // group roles.
            var objectGuids = groupIds.Select(x => Guid.Parse(x)).ToList();
            objectGuids.Add(Guid.Parse(userIdString));

            RoleTypes roles;
            try
            {
                // This is now all user groups and roles, so query the role system
                ctx = new BiPortalDbContext();

                // Spaces are removed so display names can match enum member names, and Distinct
                // drops roles reached through several groups. Names such as "A B" and "C" join as
                // "AB,C", which Enum.TryParse reads as both flags combined; if no rows match or a
                // name does not parse, roles is left at the enum's default.
                var appRoles = ctx.AppRoleAudiences.Where(x => objectGuids.Contains(x.ObjectId)).Select(x => x.AppRole.DisplayName.Replace(" ", "")).Distinct();
                Enum.TryParse(string.Join(",", appRoles), out roles);

                //  Store cache with the combined logged on roles for this user
                var userId = Guid.Parse(userIdString);
                // Each user has one cache row, which is reused when present and created otherwise.
                AppRoleCache roleCacheItem = ctx.AppRolesCache.FirstOrDefault(x => x.UserId == userId);
                if (roleCacheItem == null)
                {
                    roleCacheItem = new AppRoleCache()
                    {
                        UserId = userId,
                        AppRoleFlag = roles
                    };
                    ctx.AppRolesCache.Add(roleCacheItem);
                }
                else
                {
                    roleCacheItem.AppRoleFlag = roles;
                }

                await ctx.SaveChangesAsync();

            }
            finally
            {
                if (ctx!=null)
                  ctx.Dispose();
            }

            // The combined flags are returned even when they are the default value.
            return roles;

        }
    }
}
