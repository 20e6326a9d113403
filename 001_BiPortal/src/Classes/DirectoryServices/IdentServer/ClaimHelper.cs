/*
 * Collects the GUIDs of the Active Directory groups a user belongs to, directly or through nested
 * groups, as far as they can be read. It binds to the user by object GUID over LDAP and then walks
 * memberof recursively.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Security.Claims;

namespace BiPortal.Classes.DirectoryServices.IdentServer
{
    internal class ClaimHelper
    {
        internal static List<string> GetGroups(ClaimsIdentity claimsId)
        {
            var groups = new List<string>();
            var guid = claimsId.FindFirst(ClaimValues.ObjectIdClaimType).Value;

            using (var user = new DirectoryEntry("LDAP://<GUID=" + guid + ">"))
            {
                if (!user.Properties.Contains("memberof"))
                    return groups;

                foreach (var dn in user.Properties["memberof"])
                {
                    // A failure while walking one direct group is swallowed. That group's branch
                    // is skipped and the remaining groups are still walked.
                    try
                    {
                        GetMemberOf(dn, ref groups);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            
            // Distinct acts as a second guard on top of the visited check in GetMemberOf.
            return groups.Distinct().ToList();
        }

        private static void GetMemberOf(object dn, ref List<string> membership)
        {
            var group = new DirectoryEntry(string.Format("LDAP://{0}", dn));
            var guid = group.Guid.ToString();

            // Already-seen GUIDs stop the recursion, so cyclic or shared parent groups are not
            // walked twice.
            if (membership.Contains(guid))
            {
                group.Dispose();
                return;
            }

            if (guid != string.Empty)
                membership.Add(guid);

            if (group.Properties.Contains("memberof"))
            {
                foreach (var parent in group.Properties["memberof"])
                {
                    GetMemberOf(parent, ref membership);
                }
            }

            group.Dispose();
        }
    }
}
