/*
 * Reads directory settings from appSettings each time a property is read. It builds the authority,
 * the Graph root and the redirect address by plain string concatenation.
 */
using System;
using System.Configuration;

namespace BiPortal.Classes.DirectoryServices.Azure
{
  public class AzureSettings
  {
    /// <summary>
    /// True only when all seven settings are null or empty. Tenant is not checked, and one missing
    /// value on its own leaves this false.
    /// </summary>
    internal static bool MissingConfig =>
      String.IsNullOrEmpty(AadInstance) && String.IsNullOrEmpty(ClientId) &&
      String.IsNullOrEmpty(AppKey) && String.IsNullOrEmpty(GraphUrl) &&
      String.IsNullOrEmpty(GraphApiVersion) && String.IsNullOrEmpty(TenantId) &&
      String.IsNullOrEmpty(PostLogoutRedirectUri);

    // Load the app config from web.config
    internal static string ClientId => ConfigurationManager.AppSettings["ClientId"];
    internal static string AppKey => ConfigurationManager.AppSettings["AppKey"];
    internal static string GraphUrl => ConfigurationManager.AppSettings["GraphUrl"];
    internal static string GraphApiVersion => ConfigurationManager.AppSettings["GraphApiVersion"];
    internal static string TenantId => ConfigurationManager.AppSettings["TenantId"];
    internal static string Tenant => ConfigurationManager.AppSettings["Tenant"];
    internal static string AadInstance => ConfigurationManager.AppSettings["AADInstance"];
    internal static string PostLogoutRedirectUri => ConfigurationManager.AppSettings["PostLogoutRedirectUri"];

    internal static string Authority => ConfigurationManager.AppSettings["AADInstance"] + TenantId;
    internal static string GraphServiceRoot => GraphUrl + "/" + GraphApiVersion;
    /// <summary>
    /// Appends "Account/Token" with no slash added, so the configured PostLogoutRedirectUri must
    /// end in one for this to form a separate path segment.
    /// </summary>
    public static string RedirectUri => ConfigurationManager.AppSettings["PostLogoutRedirectUri"] + "Account/Token";
  }
}
