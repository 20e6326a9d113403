/*
 * Holds the claim type names this deployment uses for object id, email, name, role flags and UPN.
 * The email and UPN names equal the framework's ClaimTypes.Email and ClaimTypes.Upn values.
 */
using Hangfire.Annotations;
using System.Security.Claims;

namespace BiPortal.Classes.DirectoryServices.IdentServer
{
    public class ClaimValues
    {
        internal static string ObjectIdClaimType { get; } = "providersub";
        internal static string EmailClaimType { get; } = "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress";
        internal static string NameClaimType { get; } = "name";
        internal static string AppRoleFlagClaimType { get; } = "AppRoleFlag";
        internal static string UpnClaimType { get; } = "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/upn";
    }
}
