/*
 * Supplies fixed claim-type strings, each an internal static get-only property returning a
 * literal, so only code in this assembly can use them.
 */
using BiPortal.Models;
using Microsoft.Graph;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Web;
using System.Web.Hosting;

namespace BiPortal.Classes.DirectoryServices.Azure
{
    public class ClaimValues
    {
        /// <summary>
        /// Full URI form, unlike the short names on the next three lines.
        /// </summary>
        internal static string ObjectIdClaimType { get { return "http://schemas.microsoft.com/identity/claims/objectidentifier"; } }
        internal static string NameClaimType { get { return "name"; } }
        internal static string AppRoleFlagClaimType { get { return "AppRoleFlag"; } }
        internal static string GroupClaimType { get { return "groups"; } }
        internal static string UpnClaimType { get { return "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name"; } }
        internal static string EmailClaimType { get { return "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress"; } }
        /// <summary>
        /// Returns the upn claim URI, while UpnClaimType returns the name claim URI.
        /// </summary>
        internal static string SecondaryEmailClaimType { get { return "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/upn"; } }
        /// <summary>
        /// OpenID Connect members that map claim names to aggregated or distributed claim sources.
        /// </summary>
        internal static string ClaimNamesType { get { return "_claim_names"; } }
        internal static string ClaimSourcesType { get { return "_claim_sources"; } }


    }

   
}
