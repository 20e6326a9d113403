/*
 * Reads the five IdentServer settings once at type initialization and exposes them read-only, so
 * changes apply only after an application domain restart.
 */
using System.Configuration;

namespace BiPortal.Classes.DirectoryServices.IdentServer
{
    public class IdentServerSettings
    {
        private static readonly string clientId = ConfigurationManager.AppSettings["ClientId"];
        private static readonly string authority = ConfigurationManager.AppSettings["Authority"];
        private static readonly string postLogoutRedirectUri = ConfigurationManager.AppSettings["PostLogoutRedirectUri"];
        /// <summary>
        /// RedirectUri also feeds the URL helpers in DirectoryServicesFactory for this deployment.
        /// </summary>
        private static readonly string redirectUri = ConfigurationManager.AppSettings["RedirectUri"];
        private static readonly string clientSecret = ConfigurationManager.AppSettings["ClientSecret"];

        /// <summary>
        /// True only when all five settings are empty or absent. A single configured value, such as
        /// ClientId alone, makes it false even if the other four are missing.
        /// </summary>
        internal static bool MissingConfig => string.IsNullOrEmpty(clientId) && 
                                              string.IsNullOrEmpty(authority) && 
                                              string.IsNullOrEmpty(redirectUri) && 
                                              string.IsNullOrEmpty(postLogoutRedirectUri) && 
                                              string.IsNullOrEmpty(clientSecret);

        internal static string ClientId => clientId;

        internal static string Authority => authority;

        internal static string PostLogoutRedirectUri => postLogoutRedirectUri;

        internal static string RedirectUri => redirectUri;
        internal static string ClientSecret => clientSecret;
    }
}
