/*
 * Holds the claim type names that the ADFS code reads from identities or adds to them. The fields
 * are private static and exposed only through internal getters, so other code in the assembly can
 * read them but cannot change them.
 */
using Serilog;

namespace BiPortal.Classes.DirectoryServices.Adfs
{
    public class ClaimValues
    {        
        /// <summary>
        /// The value of this claim is a base64-encoded GUID that ClaimHelper decodes into the
        /// user's object id.
        /// </summary>
        private static string objectIdClaimType = "http://schemas.microsoft.com/LiveID/Federation/2008/05/ImmutableID";

        private static string emailClaimType = "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress";        
        private static string nameClaimType = "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name";
        private static string groupClaimType = "http://schemas.xmlsoap.org/claims/Group";
        /// <summary>
        /// The only type here not read from the token: the sign-in notification adds it, carrying
        /// the user's RoleTypes value as text.
        /// </summary>
        private static string appRoleFlagClaimType = "AppRoleFlag";

        private static string upnClaimType = "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/upn";
        private static string nameIdentifierClaimType = "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier";

        internal static string ObjectIdClaimType { get { return objectIdClaimType; } }
        internal static string EmailClaimType { get { return emailClaimType; } }
        internal static string NameClaimType { get { return nameClaimType; } }
        internal static string GroupClaimType { get { return groupClaimType; } }
        internal static string AppRoleFlagClaimType { get { return appRoleFlagClaimType; } }

        internal static string UpnClaimType { get { return upnClaimType; } }
        internal static string NameIdentifierClaimType { get { return nameIdentifierClaimType; } }
    }
}
