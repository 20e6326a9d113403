/*
 * Name/value pair for a stored system setting, together with string constants holding the default
 * values of several settings.
 */
namespace BiPortal.Models.DTOs
{
    public class SystemInstanceValues
    {
        /// <summary>
        /// Numbers and booleans are kept as strings such as "60", "2.0" and "true", matching the
        /// string Value property they are compared with or stored in.
        /// </summary>
        internal const string DefaultKeepUsageLog = "60";
        internal const string DefaultKeepAssetUsage = "2.0";
        internal const string DefaultShowPopular = "true";
        internal const string DefaultShowRecent = "true";
        internal const string DefaultDiscussion = "true";
        internal const string DefaultSharing = "true";
        internal const string HelpdeskMode = "Enable";
        internal const string IsBetaMode = "false";
        internal const string DefaultNavigationSlideoutStatus = "Show";
        internal const string DefaultDataCatalogueView = "Card";
        internal const string DefaultGlobalSearch = "Show";
        internal const string DefaultLandingLayoutOption = "Last Opened Layout";

        public string Name { get; set; }
        public string Value { get; set; }
    }
}
