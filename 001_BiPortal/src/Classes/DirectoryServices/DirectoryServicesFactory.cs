/*
 * Turns the DeploymentType app setting into behaviour for the active identity provider. Factory
 * methods return the directory actions, configuration and login implementation. Properties return
 * URLs, claim types, flags and identifiers. The setting is read once into a static field, but
 * every member parses it again and switches over the three known kinds: Azure, IdentServer and
 * Adfs. Any other parsed value reaches a default branch that throws, so a misconfigured deployment
 * fails when any member is first used.
 */
using System;
using System.Configuration;
using System.Security.Claims;
using BiPortal.Classes.DirectoryServices.Adfs;
using BiPortal.Classes.DirectoryServices.Azure;
using BiPortal.Classes.DirectoryServices.IdentServer;
using BiPortal.Classes.Utils;
using BiPortal.Models.DTOs;
using Microsoft.Owin;

namespace BiPortal.Classes.DirectoryServices
{
    internal class DirectoryServicesFactory
    {
        /// <summary>
        /// Read once at type initialization, so a changed setting takes effect only after the
        /// application domain restarts.
        /// </summary>
        private static readonly string deploymentType = ConfigurationManager.AppSettings["DeploymentType"];

        /// <summary>
        /// Parsed on every access, and nothing caches the enum value.
        /// </summary>
        internal static DeploymentTypes DeploymentType => deploymentType.ParseEnum<DeploymentTypes>();

        internal static string DeploymentTypeDisplayName
        {
            get
            {
                // Parses the field directly instead of going through DeploymentType, with the same
                // outcome.
                switch (deploymentType.ParseEnum<DeploymentTypes>())
                {
                    case DeploymentTypes.Adfs:
                        return "Landeto Publish with Active Directory Federation Services";
                    case DeploymentTypes.IdentServer:
                        return "Landeto Publish with Landeto Identity Server";
                    case DeploymentTypes.Azure:
                        // A non-empty WEBSITE_SITE_NAME environment variable selects the App
                        // Service wording; otherwise the Azure Active Directory wording is
                        // returned.
                        return !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WEBSITE_SITE_NAME")) ?
                            "Landeto Publish hosted on Azure App Service" :
                            "Landeto Publish with Azure Active Directory";
                    default:
                        throw new Exception("Unable to determine Deployment Type");
                }
            }
        }

        internal static bool IsDbHostedOnAzure
        {
            get
            {
                // The indexer returns null when there is no BiPortalDb entry, and the next line
                // then throws NullReferenceException.
                var dbConnection = ConfigurationManager.ConnectionStrings["BiPortalDb"];
                // Lower-casing makes the host-suffix match case-insensitive. A match anywhere in
                // the connection string counts.
                return dbConnection.ConnectionString.ToLowerInvariant().Contains("database.windows.net");
            }
        }

        /// <summary>
        /// Each call creates a fresh instance. Callers that need one shared object must keep the
        /// returned reference.
        /// </summary>
        internal static IDirectoryActions GetActions()
        {
            switch (DeploymentType)
            {
                case DeploymentTypes.Azure:
                    return new AzureActions();
                case DeploymentTypes.IdentServer:
                    return new IdentServerActions();
                case DeploymentTypes.Adfs:
                    return new AdfsActions();
                default:
                    throw new Exception("Unable to determine Deployment Type");
            }
        }

        internal static IDirectoryConfig GetConfiguration()
        {
            switch (DeploymentType)
            {
                case DeploymentTypes.Azure:
                    return new AzureConfiguration();
                case DeploymentTypes.IdentServer:
                    return new IdentServerConfiguration();
                case DeploymentTypes.Adfs:
                    return new AdfsConfiguration();
                default:
                    throw new Exception("Unable to determine Deployment Type");
            }
        }
        
        internal static IDirectoryLogin GetAuthManagement()
        {
            switch (DeploymentType)
            {
                case DeploymentTypes.Azure:
                    return new AzureLogin();
                case DeploymentTypes.IdentServer:
                    return new IdentServerLogin();
                case DeploymentTypes.Adfs:
                    return new AdfsLogin();
                default:
                    throw new Exception("Unable to determine Deployment Type");
            }
        }

        //This must not include a trailing slash so that /Login and /Logout can be added in middleware
        internal static string GetUrlAndScheme()
        {
            // Each provider supplies a different absolute URI: the Azure post-logout redirect, the
            // IdentServer redirect or the ADFS realm. A null or relative value makes the Uri
            // constructor throw.
            Uri url = null;

            switch (DeploymentType)
            {
                case DeploymentTypes.Azure:
                    url = new Uri(AzureSettings.PostLogoutRedirectUri);
                    break;
                case DeploymentTypes.IdentServer:
                    url = new Uri(IdentServerSettings.RedirectUri);
                    break;
                case DeploymentTypes.Adfs:
                    url = new Uri(AdfsSettings.Wtrealm);
                    break;
                default:
                    throw new Exception("Unable to determine Deployment Type");
            }

            // Only scheme and authority survive. For an https URI with host h, port 8443 and path
            // /app/, the result is the scheme, then ://, then h:8443, with the path and trailing
            // slash dropped. A default port such as 443 is left out by Uri.Authority.
            return $"{url.Scheme}://{url.Authority}";
        }

        //This must not include a trailing slash so that /Login and /Logout can be added in middleware
        internal static string GetUrlWithoutScheme()
        {
            Uri url = null;

            switch (DeploymentType)
            {
                case DeploymentTypes.Azure:
                    url = new Uri(AzureSettings.PostLogoutRedirectUri);
                    break;
                case DeploymentTypes.IdentServer:
                    url = new Uri(IdentServerSettings.RedirectUri);
                    break;
                case DeploymentTypes.Adfs:
                    url = new Uri(AdfsSettings.Wtrealm);
                    break;
                default:
                    throw new Exception("Unable to determine Deployment Type");
            }

            // Authority is the host plus any non-default port: h:8443 in the example above, or
            // just h on port 443.
            return url.Authority;
        }

        internal static bool MissingConfig
        {
            get
            {
                // Delegates to the active provider's settings class, and each class decides for
                // itself what counts as missing.
                switch (DeploymentType)
                {
                    case DeploymentTypes.Azure:
                        return AzureSettings.MissingConfig;
                    case DeploymentTypes.IdentServer:
                        return IdentServerSettings.MissingConfig;
                    case DeploymentTypes.Adfs:
                        return AdfsSettings.MissingConfig;
                    default:
                        throw new Exception("Unable to determine Deployment Type");
                }
            }
        }

        internal static string ObjectIdClaimType
        {
            get
            {
                switch (DeploymentType)
                {
                    case DeploymentTypes.Azure:
                        // Each provider namespace defines its own ObjectIdClaimType, and the
                        // namespace prefix picks which one is returned.
                        return Azure.ClaimValues.ObjectIdClaimType;
                    case DeploymentTypes.IdentServer:
                        return IdentServer.ClaimValues.ObjectIdClaimType;
                    case DeploymentTypes.Adfs:
                        return Adfs.ClaimValues.ObjectIdClaimType;
                    default:
                        throw new Exception("Unable to determine Deployment Type");
                }
            }
        }

        internal static string SiteIdentifier
        {
            get
            {
                switch (DeploymentType)
                {
                    case DeploymentTypes.Azure:
                        // Azure prefers WEBSITE_SITE_NAME when it is set. Azure without it, and
                        // every other provider, uses the machine name.
                        return !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WEBSITE_SITE_NAME")) ?
                            Environment.GetEnvironmentVariable("WEBSITE_SITE_NAME") : Environment.MachineName;
                    case DeploymentTypes.IdentServer:
                        return Environment.MachineName;
                    case DeploymentTypes.Adfs:
                        return Environment.MachineName;
                    default:
                        throw new Exception("Unable to determine Deployment Type");
                }
            }
        }

        internal static string ClientId
        {
            get
            {
                switch (DeploymentType)
                {
                    case DeploymentTypes.Azure:
                    case DeploymentTypes.IdentServer:
                        // Azure and IdentServer read the same ClientId setting. Adfs has no client
                        // id and returns an empty string, not null.
                        return ConfigurationManager.AppSettings["ClientId"];
                    case DeploymentTypes.Adfs:
                        return string.Empty;
                    default:
                        throw new Exception("Unable to determine Deployment Type");
                }
            }
        }

        internal static bool ShouldSuppressDefaultAuthOnWebApi
        {
            get
            {
                // Same split as the two properties below: Azure and IdentServer give true, Adfs
                // gives false.
                switch (DeploymentType)
                {
                    case DeploymentTypes.Azure:
                    case DeploymentTypes.IdentServer:
                        return true;
                    case DeploymentTypes.Adfs:
                        return false;
                    default:
                        throw new Exception("Unable to determine Deployment Type");
                }
            }
        }

        internal static bool ShouldHaveCachedClaims
        {
            get
            {
                // Azure and IdentServer return true and Adfs false. Callers can check this before
                // using ClaimsCacheManagement, whose readers throw when no cached row exists.
                switch (DeploymentType)
                {
                    case DeploymentTypes.Azure:
                    case DeploymentTypes.IdentServer:
                        return true;
                    case DeploymentTypes.Adfs:
                        return false;
                    default:
                        throw new Exception("Unable to determine Deployment Type");
                }
            }
        }

        internal static string RateLimitingHeaderKey
        {
            get
            {
                // The header name is chosen per provider: Authorization for Azure and IdentServer,
                // cookie for Adfs, with the lower-case spelling returned as is.
                switch (DeploymentType)
                {
                    case DeploymentTypes.Azure:
                    case DeploymentTypes.IdentServer:
                        return "Authorization";
                    case DeploymentTypes.Adfs:
                        return "cookie";
                    default:
                        throw new Exception("Unable to determine Deployment Type");
                }
            }
        }
    }
}
