/*
 * Reads the signed-in user from the current claims principal and looks up Active Directory users
 * and groups. The object-id and group claim values are base64-encoded GUIDs that ClaimHelper
 * decodes. GetSignedInUser joins those ids with the email, UPN and name claims, and with role
 * flags, term-manager status and user config read from BiPortalDbContext. Lookups by GUID or UPN
 * go through a domain PrincipalContext, and name-prefix searches send LDAP filters through
 * DirectorySearcher. Most Task-returning methods do their directory work synchronously and hand
 * back already completed tasks.
 */
using BiPortal.Models;
using BiPortal.Models.DTOs;
using BiPortal.Models.Entities;
using BiPortal.Models.Enums;
using Newtonsoft.Json.Linq;
using Serilog;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;
using SearchResult = System.DirectoryServices.SearchResult;

namespace BiPortal.Classes.DirectoryServices.Adfs
{
    public class AdfsActions : IDirectoryActions
    {
        public async Task<CurrentUser> GetSignedInUser()
        {
            System.Security.Claims.ClaimsIdentity claimsId = System.Security.Claims.ClaimsPrincipal.Current.Identity as System.Security.Claims.ClaimsIdentity;
            // The object-id claim is required here and in the claim readers below: FindFirst
            // returns null when the claim is absent, and reading .Value then throws.
            string encodedObjectId = claimsId.FindFirst(ClaimValues.ObjectIdClaimType).Value;

            Guid userId = ClaimHelper.DecodeObjectIdAsGuid(encodedObjectId);
            // Holds the group ids plus the user's own id, which are used below to match
            // term-manager audiences.
            List<Guid> guids = await GetSignedInObjectGuids();

            System.Security.Claims.Claim emailClaim = System.Security.Claims.ClaimsPrincipal.Current.Claims.FirstOrDefault(c => c.Type == ClaimValues.EmailClaimType);
            System.Security.Claims.Claim upnClaim = System.Security.Claims.ClaimsPrincipal.Current.Claims.FirstOrDefault(c => c.Type == ClaimValues.UpnClaimType);
            
            // Email and UPN stay empty strings, never null, when their claim is missing or has an
            // empty value.
            string email = string.Empty;
            if(emailClaim != null)
            {
                if(!string.IsNullOrEmpty(emailClaim.Value))
                {
                    email = emailClaim.Value;
                }
            }

            string upn = string.Empty;
            if(upnClaim != null)
            {
                if(!string.IsNullOrEmpty(upnClaim.Value))
                {
                    upn = upnClaim.Value;
                }
            }

            // It's probably not worth just querying the PowerShell to get the display name of someone.  It's potentially quite a bit of our time to do this.
            // Instead, just try and be logical when no display name is given.
            string name = string.Empty;
            System.Security.Claims.Claim nameClaim = System.Security.Claims.ClaimsPrincipal.Current.Claims.FirstOrDefault(c => c.Type == ClaimValues.NameClaimType);
            
            // A name claim that is present but empty is kept as it is. Only a missing name claim
            // falls back to the name-identifier claim, which must then exist.
            if (nameClaim != null)
                name = nameClaim.Value;
            else
            {
                name = System.Security.Claims.ClaimsPrincipal.Current.FindFirst(ClaimValues.NameIdentifierClaimType).Value;
            }

            // The context is disposed once the user object is built, and nothing is saved.
            using (BiPortalDbContext ctx = new BiPortalDbContext())
            {
                // Extract roles from AppRoleCaches table

                AppRoleCache roleCache = ctx.AppRolesCache.FirstOrDefault(x => x.UserId == userId);
                // Determine if user is term manager
                bool isTermManager = ctx.TermManagers.Any(termManager => guids.Contains(termManager.Audiences));
                UserConfig userConfig = UserConfig.GetUserConfig(ctx, userId);

                // Roles fall back to RoleTypes.None when the user has no cache row. The user
                // counts as a term manager when any TermManagers row's Audiences equals the user's
                // id or one of their group ids.
                CurrentUser curUser = new CurrentUser
                {
                    ObjectId = userId.ToString(),
                    DisplayName = name,
                    Mail = email,
                    Upn = upn,
                    Roles = roleCache == null ? RoleTypes.None : roleCache.AppRoleFlag,
                    Config = userConfig,
                    IsTermManager = isTermManager
                };

                return curUser;
            }
        }

        public Task<List<string>> GetSignedInObjectIds()
        {
            System.Security.Claims.ClaimsIdentity claimsId = System.Security.Claims.ClaimsPrincipal.Current.Identity as System.Security.Claims.ClaimsIdentity;

            string encodedObjectId = claimsId.FindFirst(ClaimValues.ObjectIdClaimType).Value;

            // Group ids come first and the user's own id last, all in Guid's standard hyphenated
            // string form, so the list holds at least one id.
            List<string> ids = ClaimHelper.GetGroups(claimsId);

            ids.Add(ClaimHelper.DecodeObjectId(encodedObjectId));

            return Task.FromResult(ids); 

        }

        public async Task<List<Guid>> GetSignedInObjectGuids()
        {
            List<string> ids = await GetSignedInObjectIds();

            // Parsing cannot fail for these strings, because each one came from Guid.ToString.
            return ids.Select(x => Guid.Parse(x)).ToList();
        }

        /// <summary>
        /// Used within request/response pipeline where User the security principal is available.
        /// This will be according to the Request URI or the current logged-in user.
        /// </summary>
        /// <returns> The autehnticated user</returns>
        public Guid GetCurrentUserId()
        {
            System.Security.Claims.ClaimsIdentity claimsId = System.Security.Claims.ClaimsPrincipal.Current.Identity as System.Security.Claims.ClaimsIdentity;
            string encodedObjectId = claimsId.FindFirst(ClaimValues.ObjectIdClaimType).Value;

            // Gives the same value DecodeObjectIdAsGuid would, taken through the string form.
            return Guid.Parse(ClaimHelper.DecodeObjectId(encodedObjectId));
        }

        public Guid GetSignalRCurrentUserId(System.Security.Claims.ClaimsPrincipal user)
        {
            // Reads the same claim from the principal passed in rather than from
            // ClaimsPrincipal.Current.
            string encodedObjectId = user.FindFirst(ClaimValues.ObjectIdClaimType).Value;

            return Guid.Parse(ClaimHelper.DecodeObjectId(encodedObjectId));
        }

        public string GetCurrentUserUpn()
        {
            System.Security.Claims.ClaimsIdentity claimsId = System.Security.Claims.ClaimsPrincipal.Current.Identity as System.Security.Claims.ClaimsIdentity;
            // Throws when the identity carries no UPN claim.
            return claimsId.FindFirst(ClaimValues.UpnClaimType).Value;
        }

        public Task<UserOrGroup> GetUser(string idOrUpn)
        {
            Guid objectoid;
            PrincipalContext ctx = new PrincipalContext(ContextType.Domain);
            // A string that parses as a GUID, in any format Guid.TryParse accepts, is looked up as
            // an object GUID; anything else is treated as a UPN.
            IdentityType identityType = IdentityType.UserPrincipalName;
            // Throwing ArgumentException when objectid does guid does not match    
            if (Guid.TryParse(idOrUpn, out objectoid))
                identityType = IdentityType.Guid;

            UserPrincipal adUser = UserPrincipal.FindByIdentity(ctx, identityType, idOrUpn);
            // A missing principal becomes an HTTP 404 rather than a null result. The display name
            // falls back to the SAM account name.
            if (adUser == null) throw new System.Web.HttpException(404, "User not found.");
            return Task.FromResult(new UserOrGroup
            {
                ObjectId = (Guid)adUser.Guid,
                DisplayName = adUser.DisplayName ?? adUser.SamAccountName,
                Mail = adUser.EmailAddress,
                ObjectType = ObjectType.User.ToString(),
                Upn = adUser.UserPrincipalName
            });
        }

        public Task<List<UserOrGroup>> GetMembersByGroup(string objectId)
        {
            List<UserOrGroup> output = new List<UserOrGroup>();
            Guid objectoid;
            PrincipalContext ctx = new PrincipalContext(ContextType.Domain);
            // Chooses GUID or UPN lookup the same way GetUser does, and a missing group is
            // likewise a 404.
            IdentityType identityType = IdentityType.UserPrincipalName;
            
            // Throwing ArgumentException when objectid does guid does not match
            if (Guid.TryParse(objectId, out objectoid))
                identityType = IdentityType.Guid;

            GroupPrincipal group = GroupPrincipal.FindByIdentity(ctx, identityType, objectId);
            if (group == null) throw new System.Web.HttpException(404, "Group not found.");
            // Returns direct members only, so nested groups appear as group entries and are not
            // expanded. Members that are neither users nor groups are skipped, and groups get an
            // empty Mail.
            PrincipalSearchResult<Principal> members = group.GetMembers(recursive:false);
            
            foreach (var m in members)
            {
                if (m is UserPrincipal)
                {
                    UserPrincipal theUsr = m as UserPrincipal;
                    output.Add(new UserOrGroup
                    {
                        ObjectId = theUsr.Guid.Value,
                        DisplayName = theUsr.DisplayName ?? theUsr.SamAccountName,
                        Mail = theUsr.EmailAddress,
                        ObjectType = ObjectType.User.ToString(),
                        Upn = theUsr.UserPrincipalName
                    });
                }
                else if (m is GroupPrincipal)
                {
                    GroupPrincipal theGrp = m as GroupPrincipal;
                    output.Add(new UserOrGroup
                    {
                        ObjectId = theGrp.Guid.Value,
                        DisplayName = theGrp.Name,
                        Mail = String.Empty,
                        ObjectType = ObjectType.Group.ToString(),
                        Upn = theGrp.UserPrincipalName
                    });
                }
            }
            return Task.FromResult(output);
        }

        public Task<List<UserOrGroup>> GetMembersByGroupBackgroundTask(string objectId)
        {
            // Runs the same lookup with no separate background handling.
            return (GetMembersByGroup(objectId));
        }

        public Task<List<UserOrGroup>> GetGroupsByNameFragment(string fragment)
        {
            List<UserOrGroup> output = new List<UserOrGroup>();
            using (DirectoryEntry root = new DirectoryEntry())
            {
                // Encoding makes characters such as *, ( and ) in the fragment match literally
                // instead of changing the filter. The appended * turns it into a prefix match, so
                // Sales becomes (&(objectClass=group)(name=Sales*)) and finds every group whose
                // name starts with Sales.
                string encodeVal = Microsoft.Security.Application.Encoder.LdapFilterEncode(fragment);

                string[] ldapProps = { "name", "mail" };
                using (DirectorySearcher searcher = new DirectorySearcher(root, "(&(objectClass=group)(name=" + encodeVal + "*))", ldapProps))
                using (SearchResultCollection results = searcher.FindAll())
                {
                    foreach (SearchResult res in results)
                    {
                        // Each result is bound to its own entry, which is disposed after use, to
                        // read the GUID and attributes. A missing mail or UPN becomes an empty
                        // string.
                        using (DirectoryEntry theRes = res.GetDirectoryEntry())
                        {
                            output.Add(new UserOrGroup
                            {
                                ObjectId = theRes.Guid,
                                DisplayName = (theRes.Properties["name"].Value).ToString(),
                                Mail = theRes.Properties["mail"]?.Value?.ToString() ?? String.Empty,
                                ObjectType = ObjectType.Group.ToString(),
                                Upn = theRes.Properties["userPrincipalName"]?.Value?.ToString() ?? String.Empty
                            });
                        }
                    }
                }
            }

            return Task.FromResult(output);
        }

        public Task<List<UserOrGroup>> GetUsersByNameFragment(string fragment)
        {
            List<UserOrGroup> output = new List<UserOrGroup>();
            using (DirectoryEntry root = new DirectoryEntry())
            {
                // Encoded as in the group search. anr then matches the prefix against several
                // naming attributes at once, so a fragment can match a given name, surname or
                // account name.
                string encodeVal = Microsoft.Security.Application.Encoder.LdapFilterEncode(fragment);

                string[] ldapProps = { "displayName", "mail" };
                // Predefined that this search should return active user objects
                // sAMAccountType=805306368:              'User Object' in ADSI
                // !(userAccountControl:1.2.840.113556.1.4.803:=2): user account isn't disabled 
                using (DirectorySearcher searcher = new DirectorySearcher(root, "(&(sAMAccountType=805306368)(anr=" + encodeVal + "*)(!(userAccountControl:1.2.840.113556.1.4.803:=2)))", ldapProps))
                using (SearchResultCollection results = searcher.FindAll())
                {
                    foreach (SearchResult res in results)
                    {
                        using (DirectoryEntry theRes = res.GetDirectoryEntry())
                        {
                            // The display name falls back to the first samAccountName value when
                            // displayName is absent.
                            output.Add(new UserOrGroup
                            {
                                ObjectId = theRes.Guid,
                                DisplayName = (theRes.Properties["displayName"]?.Value?.ToString()) ?? theRes.Properties["samAccountName"][0].ToString(),
                                Mail = theRes.Properties["mail"]?.Value?.ToString() ?? String.Empty,
                                ObjectType = ObjectType.User.ToString(),
                                Upn = theRes.Properties["userPrincipalName"]?.Value?.ToString() ?? String.Empty
                            });
                        }
                    }
                }
            }

            return Task.FromResult(output);
        }

        /// <summary>
        /// Users and groups together, each found as the two searches above find them.
        /// </summary>
        public async Task<List<UserOrGroup>> GetPrincipalsByNameFragment(string fragment)
        {
            // Users come before groups in the combined list, and the two directory searches run
            // one after the other.
            List<UserOrGroup> output = await GetUsersByNameFragment(fragment);
            output.AddRange(await GetGroupsByNameFragment(fragment));
            return output;
        }

        public Task<List<UserOrGroup>> GetObjectsByObjectIds(List<string> Guids)
        {
            List<UserOrGroup> output = new List<UserOrGroup>();
            PrincipalContext ctx = new PrincipalContext(ContextType.Domain);

            // Output keeps input order for the ids that resolve. An id with no principal, or whose
            // principal is neither a user nor a group, is skipped silently. An id that throws
            // IdentityNotMappedException is logged and skipped while the loop continues.
            foreach (var guid in Guids)
            {
                try
                {
                    Principal result = Principal.FindByIdentity(ctx, IdentityType.Guid, guid);

                    if (result is UserPrincipal)
                    {
                        UserPrincipal theUsr = result as UserPrincipal;
                        output.Add(new UserOrGroup
                        {
                            ObjectId = theUsr.Guid.Value,
                            DisplayName = theUsr.DisplayName ?? theUsr.SamAccountName,
                            Mail = theUsr.EmailAddress,
                            ObjectType = ObjectType.User.ToString(),
                            Upn = theUsr.UserPrincipalName
                        });
                    }
                    else if (result is GroupPrincipal)
                    {
                        GroupPrincipal theGrp = result as GroupPrincipal;
                        output.Add(new UserOrGroup
                        {
                            ObjectId = theGrp.Guid.Value,
                            DisplayName = theGrp.Name,
                            Mail = String.Empty,
                            ObjectType = ObjectType.Group.ToString(),
                            Upn = theGrp.UserPrincipalName
                        });
                    }
                }
                catch(IdentityNotMappedException ex)
                {
                    // Note - the old code that tried to get a display name from the O365 Powershell suppressed these kinds of errors when
                    // running assuming that this was likely to have come from a Role-Group.
                   Log.Logger.Error(ex, "Unable to map identity {value}", guid);
                }
            }

            return Task.FromResult(output);
        }

        public Task<List<UserOrGroup>> GetObjectsByObjectIdsBackgroundTask(List<string> Guids)
        {
            // Plain delegation, like GetMembersByGroupBackgroundTask.
            return(GetObjectsByObjectIds(Guids));   
        }

        /// <summary>
        /// Fills in each MembershipDebug in place, so the caller sees the results in its own list.
        /// A user gets a display name, email, type and UPN; a group gets no email. An id with no
        /// principal keeps its fields and its Resolved flag unchanged. A mapping failure sets
        /// Resolved false and Error true, along with the exception message.
        /// </summary>
        public void GetMemberships(ref List<MembershipDebug> memberships)
        {
            JArray lookupFails = new JArray();

            PrincipalContext ctx = new PrincipalContext(ContextType.Domain);

            foreach (var m in memberships)
            {
                try
                {
                    Principal result = Principal.FindByIdentity(ctx, IdentityType.Guid, m.ObjectId.ToString());

                    if (result is UserPrincipal)
                    {
                        UserPrincipal theUsr = result as UserPrincipal;
                        m.DisplayName = theUsr.DisplayName ?? theUsr.SamAccountName;
                        m.EmailAddress = theUsr.EmailAddress;
                        m.ObjectType = "User";
                        m.UserPrincipalName = theUsr.UserPrincipalName;
                        m.Resolved = true;
                    }
                    else if (result is GroupPrincipal)
                    {
                        GroupPrincipal theGrp = result as GroupPrincipal;
                        m.DisplayName = theGrp.Name;
                        m.ObjectType = "Group";
                        m.UserPrincipalName = theGrp.UserPrincipalName;
                        m.Resolved = true;
                    }

                }
                catch (IdentityNotMappedException ex)
                {
                    m.Resolved = false;
                    m.Error = true;
                    m.ErrorMessage = ex.Message;                        
                }
            }
        }
    }
}
