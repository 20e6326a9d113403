/*
 * Names the keys of SystemInstance settings rows and groups them into lists for callers. Each
 * property builds a new list on every get, so a caller can change its copy without affecting
 * others. Keys is the general set, and the other properties are small single-purpose groups. Some
 * keys appear in more than one group: IsBetaMode is in Keys and BetaModeKeys, and
 * NavigationSlideoutStatus is in Keys and NavbarKeys.
 */
using System.Collections.Generic;

namespace BiPortal.Classes.Utils
{
    public class SystemInstanceKeys
    {
        /// <summary>
        /// Values are matched against SystemInstance.Name; UsageLogDetails.ClearUsageLog reads this
        /// key as a day count and creates it with 60 when missing.
        /// </summary>
        internal const string KeepUsageLogKey = "KeepUsageLog";
        internal const string KeepAssetUsageKey = "KeepAssetUsage";
        /// <summary>
        /// Values do not always follow constant names: this value keeps the "Key" suffix while
        /// KeepUsageLogKey's value drops it. Rows are stored under the value, so changing a value
        /// would separate it from existing rows.
        /// </summary>
        internal const string ShowPopularKey = "ShowPopularKey";
        internal const string ShowRecentKey = "ShowRecentKey";
        internal const string DefaultDiscussion = "DefaultDiscussion";
        internal const string DefaultSharing = "DefaultSharing";
        internal const string HelpdeskMode = "HelpdeskMode";
        /// <summary>
        /// Unlike the other values, this one starts with a lowercase letter; it is the stored name,
        /// so its casing must stay as it is.
        /// </summary>
        internal const string HelpdeskTemplate = "helpdeskTemplate";
        internal const string IsBetaMode = "IsBetaMode";
        internal const string NavigationSlideoutStatus = "NavigationSlideoutStatus";
        internal const string DefaultDataCatalogueViewKey = "DefaultDataCatalogueView";
        internal const string SeedDataCatalogueDemo = "SeedDataCatalogueDemo";
        internal const string NodeConfiguration = "NodeConfiguration";
        internal const string DefaultGlobalSearch = "DefaultGlobalSearch";
        internal const string ManagedTagsCasingBehaviour = "ManagedTagsCasingBehaviour";
        internal const string ManagedTagsSubmissionBehaviour = "ManagedTagsSubmissionBehaviour";
        internal const string LandingLayoutOption = "LandingLayoutOption";
        internal const string AllowTileJavascript = "AllowTileJavascript";

        /// <summary>
        /// Two entries, "DefaultAssetView" and "AssetBoardView", are literals with no matching
        /// constant.
        /// </summary>
        public static List<string> Keys
        {
            get
            {
                return new List<string>()
                {
                    KeepUsageLogKey,
                    KeepAssetUsageKey,
                    ShowPopularKey,
                    ShowRecentKey,
                    "DefaultAssetView",
                    DefaultDiscussion,
                    DefaultSharing,
                    "AssetBoardView",
                    IsBetaMode,
                    NavigationSlideoutStatus,
                    DefaultGlobalSearch,
                    LandingLayoutOption,
                    AllowTileJavascript
                };
            }
        }

        public static List<string> HelpdeskKeys
        {
            get
            {
                return new List<string>()
                {
                    HelpdeskMode
                };
            }
        }

        public static List<string> HelpdeskTemplateKeys
        {
            get
            {
                return new List<string>()
                {
                    HelpdeskTemplate
                };
            }
        }

        public static List<string> BetaModeKeys
        {
            get
            {
                return new List<string>()
                {
                    IsBetaMode
                };
            }
        }

        /// <summary>
        /// Shares NavigationSlideoutStatus with Keys.
        /// </summary>
        public static List<string> NavbarKeys
        {
            get
            {
                return new List<string>()
                {
                    NodeConfiguration,
                    NavigationSlideoutStatus
                };
            }
        }

        public static List<string> DataCatalogueView
        {
            get
            {
                return new List<string>()
                {
                    DefaultDataCatalogueViewKey
                };
            }
        }
    }
}
