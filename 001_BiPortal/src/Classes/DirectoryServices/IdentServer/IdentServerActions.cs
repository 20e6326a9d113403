/*
 * Answers user and group questions from on-premises Active Directory and from the signed-in user's
 * claims. The signed-in methods read the object id claim from the current principal and join it
 * with the group ids held by the claims cache. Lookups by id or UPN go through
 * System.DirectoryServices.AccountManagement. Name searches run raw LDAP filters against the
 * default domain root. When an id names neither a user nor a group, a raw objectGuid search finds
 * the entry, reads its cn as a SID and turns it into a domain\name account.
 */
using Microsoft.Security.Application;
using BiPortal.Models;
using BiPortal.Models.DTOs;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Security.Claims;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Serilog;

namespace BiPortal.Classes.DirectoryServices.IdentServer
{

  public class IdentServerActions : IDirectoryActions
  {
    public async Task<CurrentUser> GetSignedInUser()
    {
      // get the claims identity so we can access the token claim values
      var claimsId = ClaimsPrincipal.Current.Identity as ClaimsIdentity;
      // current user from our cache
      String userId = claimsId.FindFirst(ClaimValues.ObjectIdClaimType).Value;
      // Passes the user's own id along with the group ids, so the cache lookup receives every
      // object id the user is known by.
      List<Guid> guids = await GetSignedInObjectGuids();
      CurrentUser curUser =
        ClaimsCacheManagement.GetSignedInUser(userId, ClaimValues.NameClaimType, ClaimValues.EmailClaimType, ClaimValues.UpnClaimType, guids);
      return curUser;
    }

    public Task<List<String>> GetSignedInObjectIds()
    {
      var userId =ClaimsPrincipal.Current.FindFirst(ClaimValues.ObjectIdClaimType).Value;
      var result = ClaimsCacheManagement.GetSignedInUserGroups(userId).ToList();
      // The user's own id is appended after the cached group ids, so it is always the last entry.
      result.Add(userId);
      return Task.FromResult(result);
    }

    public async Task<List<Guid>> GetSignedInObjectGuids()
    {
      List<String> ids = await GetSignedInObjectIds();
      // Guid.Parse throws FormatException if the claim or any cached id is not a GUID, so one bad
      // entry fails the whole call.
      return ids.Select(x => Guid.Parse(x)).ToList();
    }

    /// <summary>
    /// Reads the object id claim of the request's current principal. The call throws if the claim
    /// is absent or is not a GUID.
    /// </summary>
    public Guid GetCurrentUserId()
    {
      // get the claims identity so we can access the token claim values
      var claimsId = ClaimsPrincipal.Current.Identity as ClaimsIdentity;
      return Guid.Parse(claimsId.FindFirst(ClaimValues.ObjectIdClaimType).Value);
    }
    
    /// <summary>
    /// Reads the same claim as GetCurrentUserId, but from the principal passed in rather than from
    /// ClaimsPrincipal.Current.
    /// </summary>
    public Guid GetSignalRCurrentUserId(ClaimsPrincipal user)
    {
      return Guid.Parse(user.FindFirst(ClaimValues.ObjectIdClaimType).Value);
    }
    
    public string GetCurrentUserUpn()
    {
      // get the claims identity so we can access the token claim values
      var claimsId = ClaimsPrincipal.Current.Identity as ClaimsIdentity;
      return claimsId.FindFirst(ClaimValues.UpnClaimType).Value;
    }

    public Task<UserOrGroup> GetUser(string idOrUpn)
    {
      // parse to confirm Guid
      // AD methods distinguish between guids and upns
      Guid userGuid;
      PrincipalContext ctx = new PrincipalContext(ContextType.Domain);

      IdentityType idType = IdentityType.UserPrincipalName;

      if (Guid.TryParse(idOrUpn, out userGuid))
        idType = IdentityType.Guid;

      UserPrincipal user = UserPrincipal.FindByIdentity(ctx, idType, idOrUpn);
      // A missing user becomes an HTTP 404 rather than a null result.
      if (user == null) throw new System.Web.HttpException(404, "User not found.");

      // The display name falls back to the SAM account name when AD has none.
      return Task.FromResult(new UserOrGroup
      {
        ObjectId = user.Guid.Value,
        DisplayName = user.DisplayName ?? user.SamAccountName,
        Mail = user.EmailAddress,
        ObjectType = ObjectType.User.ToString(),
        Upn = user.UserPrincipalName
      });
    }

    public Task<List<UserOrGroup>> GetMembersByGroup(string objectId)
    {
      List<UserOrGroup> users = new List<UserOrGroup>();

      // parse to confirm Guid
      // can be guid or dn
      Guid groupGuid;

      PrincipalContext ctx = new PrincipalContext(ContextType.Domain);

      // A non-GUID value is looked up as a UPN, the same rule GetUser uses.
      IdentityType idType = IdentityType.UserPrincipalName;

      if (Guid.TryParse(objectId, out groupGuid))
        idType = IdentityType.Guid;

      GroupPrincipal group = GroupPrincipal.FindByIdentity(ctx, idType, objectId);
      if (group == null) throw new System.Web.HttpException(404, "Group not found.");

      // GetMembers without arguments returns direct members only. Nested groups appear as Group
      // entries, but their own members are not expanded.
      PrincipalSearchResult<Principal> groupMembers = group.GetMembers();

      // Principals that are neither users nor groups are skipped.
      foreach (Principal p in groupMembers)
      {
        if (p is UserPrincipal)
        {
          var u = p as UserPrincipal;

          users.Add(new UserOrGroup
          {
            ObjectId = u.Guid.Value,
            DisplayName = u.DisplayName ?? u.SamAccountName,
            Mail = u.EmailAddress,
            ObjectType = ObjectType.User.ToString(),
            Upn = u.UserPrincipalName
          });
        }
        else if (p is GroupPrincipal)
        {
          var g = p as GroupPrincipal;
          users.Add(new UserOrGroup
          {
            ObjectId = g.Guid.Value,
            DisplayName = g.Name,
            Mail = String.Empty,
            ObjectType = ObjectType.Group.ToString(),
            Upn = g.UserPrincipalName
          });
        }
      }

      return Task.FromResult(users);
    }
    
    /// <summary>
    /// Delegates unchanged: the lookup runs on the calling thread and returns an already completed
    /// task.
    /// </summary>
    public Task<List<UserOrGroup>> GetMembersByGroupBackgroundTask(string objectId)
    {
      return GetMembersByGroup(objectId);
    }

    public Task<List<UserOrGroup>> GetGroupsByNameFragment(string fragment)
    {
      List<UserOrGroup> results = new List<UserOrGroup>();

      using DirectoryEntry dirEntry = new DirectoryEntry();
      // Escapes LDAP filter special characters such as * and ( so they match literally. The *
      // appended in the filter then makes a prefix search; for example, "Sales" matches "Sales
      // Team".
      string sanitisedFragment = Encoder.LdapFilterEncode(fragment);
      string[] properties = new string[] { "name", "mail" };
      using var dirSearcher =
        new DirectorySearcher(
          dirEntry,
          $"(&(objectClass=group)(name={sanitisedFragment}*))",
          properties);

      using SearchResultCollection searchResults = dirSearcher.FindAll();

      // Each hit is re-read as a DirectoryEntry to obtain its GUID. Mail and userPrincipalName
      // fall back to empty strings when absent.
      foreach (SearchResult sr in searchResults)
      {
        using DirectoryEntry group = sr.GetDirectoryEntry();

        results.Add(new UserOrGroup
        {
          ObjectId = group.Guid,
          DisplayName = group.Properties["name"].Value.ToString(),
          Mail = group.Properties["mail"]?.Value?.ToString() ?? String.Empty,
          ObjectType = ObjectType.Group.ToString(),
          Upn = group.Properties["userPrincipalName"]?.Value?.ToString() ?? String.Empty
        });
      }

      return Task.FromResult(results);
    }

    public Task<List<UserOrGroup>> GetUsersByNameFragment(string fragment)
    {
      List<UserOrGroup> results = new List<UserOrGroup>();

      using (DirectoryEntry dirEntry = new DirectoryEntry{AuthenticationType = System.DirectoryServices.AuthenticationTypes.Secure})
      {
        string[] properties = { "displayName", "mail" };
        // The filter uses ambiguous name resolution (anr) with the escaped fragment as a prefix.
        string sanitisedFragment = Encoder.LdapFilterEncode(fragment);

        using var dirSearcher =
          new DirectorySearcher(
            dirEntry,
            $"(&(sAMAccountType=805306368)(anr={sanitisedFragment}*)(!(userAccountControl:1.2.840.113556.1.4.803:=2)))",
            properties);

        using SearchResultCollection searchResults = dirSearcher.FindAll();

        foreach (SearchResult sr in searchResults)
        {
          using DirectoryEntry user = sr.GetDirectoryEntry();

          // The display name falls back to the first samAccountName value.
          results.Add(new UserOrGroup
          {
            ObjectId = user.Guid,
            DisplayName = user.Properties["displayName"]?.Value?.ToString() ?? user.Properties["samAccountName"][0].ToString(),
            Mail = user.Properties["mail"]?.Value?.ToString() ?? String.Empty,
            ObjectType = ObjectType.User.ToString(),
            Upn = user.Properties["userPrincipalName"]?.Value?.ToString() ?? String.Empty
          });
        }

        Regex upnCompatTest = new Regex(@"[\w\.]+\\[\w\.]+", RegexOptions.None);
        var upnCompatResult = upnCompatTest.Match(fragment);

        if (upnCompatResult.Success)
        {
          // Any failure in this block, including an account name that cannot be resolved, drops
          // only this extra result; the LDAP matches above are kept.
          try
          {
            // The whole fragment, not just the matched part, is resolved as a Windows account to
            // its SID.
            var userName = new NTAccount(fragment);
            SecurityIdentifier sid = (SecurityIdentifier)userName.Translate(typeof(SecurityIdentifier));

            // Searches the same root for an entry whose cn is the SID string. A hit is added as a
            // User with the account name as its display name and no mail or UPN.
            var dirSearchForUser =
              new DirectorySearcher(dirEntry)
              {
                SearchRoot = dirEntry,
                Filter = $"(cn={sid.ToString()})"
              };

            SearchResult resultForUser = dirSearchForUser.FindOne();

            if (resultForUser != null)
            {
              DirectoryEntry foreignPrincipal = resultForUser.GetDirectoryEntry();

              results.Add(new UserOrGroup
              {
                ObjectId = foreignPrincipal.Guid,
                DisplayName = userName.ToString(),
                Mail = String.Empty,
                ObjectType = ObjectType.User.ToString(),
                Upn = String.Empty
              });
            }
          }
          catch (Exception)
          {
            // Parsing failed, so just ignore the compat search.
          }
        }
      }

      return Task.FromResult(results);
    }

    /// <summary>
    /// Users and groups together, each found as the two searches above find them.
    /// </summary>
    public async Task<List<UserOrGroup>> GetPrincipalsByNameFragment(string fragment)
    {
      List<UserOrGroup> results = await GetUsersByNameFragment(fragment);
      // Users come first, then groups, and nothing is removed if an object appears in both lists.
      results.AddRange(await GetGroupsByNameFragment(fragment));
      return results;
    }

    public Task<List<UserOrGroup>> GetObjectsByObjectIds(List<string> Guids)
    {
      List<UserOrGroup> results = new List<UserOrGroup>();

      PrincipalContext ctx = new PrincipalContext(ContextType.Domain);

      // Results follow input order, but ids that resolve to nothing are left out, so the output
      // can be shorter than the input.
      foreach (string g in Guids)
      {
        try
        {
          // Ids are always looked up as GUIDs here; a UPN is not accepted.
          Principal p = Principal.FindByIdentity(ctx, IdentityType.Guid, g);

          if (p is UserPrincipal)
          {
            var u = p as UserPrincipal;

            results.Add(new UserOrGroup
            {
              ObjectId = u.Guid.Value,
              DisplayName = u.DisplayName ?? u.SamAccountName,
              Mail = u.EmailAddress,
              ObjectType = ObjectType.User.ToString(),
              Upn = u.UserPrincipalName
            });
          }
          else if (p is GroupPrincipal)
          {
            var gr = p as GroupPrincipal;
            results.Add(new UserOrGroup
            {
              ObjectId = gr.Guid.Value,
              DisplayName = gr.Name,
              Mail = String.Empty,
              ObjectType = ObjectType.Group.ToString(),
              Upn = gr.UserPrincipalName
            });
          }
          else
          {
            // Reached when no user or group matched, including when FindByIdentity returned null.
            // new Guid throws FormatException on a non-GUID id, and that exception escapes the
            // loop.
            Guid objectGuid = new Guid(g);
            // Escapes each byte as two hex digits for a binary LDAP filter, in ToByteArray order. For
            // example, byte 0xAB becomes "\AB" and 0x0A becomes "\0A".
            string ldapEscapedGuid = objectGuid.ToByteArray().Aggregate(String.Empty, (string a, byte b) => a + @"\" + b.ToString("X2"));

            DirectoryEntry dirEntry = new DirectoryEntry { AuthenticationType = System.DirectoryServices.AuthenticationTypes.Secure };
            using (dirEntry)
            {
              var dirSearcher =
                new DirectorySearcher(dirEntry)
                {
                  SearchRoot = dirEntry,
                  Filter = $"(objectGuid={ldapEscapedGuid})"
                };

              SearchResult resultForUser = dirSearcher.FindOne();

              if (resultForUser != null)
              {
                DirectoryEntry foreignPrincipal = resultForUser.GetDirectoryEntry();

                // The entry's cn is read as a SID string and translated to a domain\name account.
                // A SID with no account throws IdentityNotMappedException, which is caught below.
                SecurityIdentifier sid = new SecurityIdentifier(foreignPrincipal.Properties["cn"].Value.ToString());
                NTAccount account = (NTAccount)sid.Translate(typeof(NTAccount));
                string nameResolved = account.ToString();

                results.Add(new UserOrGroup
                {
                  ObjectId = foreignPrincipal.Guid,
                  DisplayName = nameResolved,
                  Mail = String.Empty,
                  ObjectType = ObjectType.User.ToString(),
                  Upn = String.Empty
                });
              }
            }
          }
        }
        catch (IdentityNotMappedException notMapped)
        {
          // Logs and skips only this id. Any other exception type ends the whole call.
          Log.Error(notMapped, "Unable to map identity {value}", g);
          continue;
        }
      }

      return Task.FromResult(results);
    }

    /// <summary>
    /// Delegates unchanged, with the same synchronous behaviour as the list lookup.
    /// </summary>
    public Task<List<UserOrGroup>> GetObjectsByObjectIdsBackgroundTask(List<string> Guids)
    {
      return GetObjectsByObjectIds(Guids);
    }

    /// <summary>
    /// Fills in each MembershipDebug in place from AD; no entries are added or removed. An id found
    /// nowhere keeps its earlier Resolved value and gets no error.
    /// </summary>
    public void GetMemberships(ref List<MembershipDebug> memberships)
    {
      PrincipalContext ctx = new PrincipalContext(ContextType.Domain);

      foreach (MembershipDebug m in memberships)
      {
        try
        {
          Principal p = Principal.FindByIdentity(ctx, IdentityType.Guid, m.ObjectId.ToString());

          if (p is UserPrincipal)
          {
            var u = p as UserPrincipal;

            // DisplayName is copied as is, with no SAM account name fallback, unlike the lookups
            // above.
            m.DisplayName = u.DisplayName;
            m.EmailAddress = u.EmailAddress;
            m.ObjectType = "User";
            m.UserPrincipalName = u.UserPrincipalName;
            m.Resolved = true;
          }
          else if (p is GroupPrincipal)
          {
            var gr = p as GroupPrincipal;
            m.DisplayName = gr.Name;
            m.ObjectType = "Group";
            m.UserPrincipalName = gr.UserPrincipalName;
            m.Resolved = true;
          }
          else
          {
            Guid objectGuid = new Guid(m.ObjectId.ToString());
            // ToByteArray stores the first three GUID groups little-endian. For example,
            // 00112233-4455-6677-8899-aabbccddeeff gives
            // \33\22\11\00\55\44\77\66\88\99\AA\BB\CC\DD\EE\FF.
            string ldapEscapedGuid = objectGuid.ToByteArray().Aggregate(String.Empty, (string a, byte b) => a + @"\" + b.ToString("X2"));

            DirectoryEntry dirEntry = new DirectoryEntry { AuthenticationType = System.DirectoryServices.AuthenticationTypes.Secure };
            using (dirEntry)
            {
              var dirSearcher =
                new DirectorySearcher(dirEntry)
                {
                  SearchRoot = dirEntry,
                  Filter = $"(objectGuid={ldapEscapedGuid})"
                };

              SearchResult resultForUser = dirSearcher.FindOne();

              if (resultForUser != null)
              {
                DirectoryEntry foreignPrincipal = resultForUser.GetDirectoryEntry();

                SecurityIdentifier sid = new SecurityIdentifier(foreignPrincipal.Properties["cn"].Value.ToString());
                NTAccount account = (NTAccount)sid.Translate(typeof(NTAccount));
                string nameResolved = account.ToString();

                m.DisplayName = nameResolved;
                m.EmailAddress = String.Empty;
                // Marked ForeignSecurityPrincipal here, whereas GetObjectsByObjectIds reports the
                // same case as User.
                m.ObjectType = "ForeignSecurityPrincipal";
                m.UserPrincipalName = String.Empty;
                m.Resolved = true;
              }
            }
          }
        }
        catch (IdentityNotMappedException notMapped)
        {
          // Only an unmappable SID marks the entry as failed, and the loop continues with the next
          // entry.
          m.Resolved = false;
          m.Error = true;
          m.ErrorMessage = notMapped.Message;
        }
      }
    }
  }
}
