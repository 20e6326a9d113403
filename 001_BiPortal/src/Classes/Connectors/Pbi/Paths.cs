/*
 * Base addresses for Azure AD sign-in, the Power BI API resource, its REST endpoints and the web
 * app.
 */
namespace BiPortal.Classes.Connectors.Pbi
{
    internal class Paths
    {
        internal const string AuthorityUri = "https://login.microsoftonline.com/";
        internal const string ResourceUri = "https://analysis.windows.net/powerbi/api";
        /// <summary>
        /// Ends with groups/ so that a workspace id can be appended directly.
        /// </summary>
        internal const string RequestUri = "https://api.powerbi.com/v1.0/myorg/groups/";
        internal const string ApiBaseUrl = "https://api.powerbi.com/v1.0/myorg";
        internal const string AppBaseUrl = "https://app.powerbi.com";
    }
}
