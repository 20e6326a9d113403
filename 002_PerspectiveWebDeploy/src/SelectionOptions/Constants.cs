/*
 * Holds fixed strings and sizes used across the tool, plus a lookup from each ProfileAttributes
 * value to its name, built once on first use of that type. The WebConfigLabels paths and attribute
 * names are the ones the site's Web.config is parsed with.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Perspective.WebDeploy.Classes;

namespace Perspective.WebDeploy.SelectionOptions {
    internal class MiscellaneousConstants {
        internal const string Empty = "";
        internal const string ConnectionStringPartial = "-Web.config Connection String";
        internal const string ConnectionStringPublishPartial = "_DatabasePublish-Web.config Connection String";
        internal const string SiteNameIdentifier = "IIS Web Application Name";
    }

    internal class SizeChangeDimensions {
        internal const int DEFAULT_WIDTH = 580;
        internal const int DEFAULT_HEIGHT = 420;
        internal const int RESULTS_WIDTH = 900;
        internal const int RESULTS_HEIGHT = 620;
    }

    internal static class StringProfileAttributes {
        /// <summary>
        /// Filled only by the static constructor and read only through the Collection wrapper,
        /// which reflects this dictionary.
        /// </summary>
        private static Dictionary<ProfileAttributes, string> collectionsField = new Dictionary<ProfileAttributes, string>();
        
        internal static readonly ReadOnlyDictionary<ProfileAttributes, string>
                                Collection;
        static StringProfileAttributes() {
            var values = Enum.GetNames(typeof(ProfileAttributes));
            for (int i = 0; i < values.Length; i++)
            {
                // Each name is parsed back to its value; if two names share one numeric value, Add
                // throws on the second and the type fails to initialise.
                var profileValue = (ProfileAttributes)Enum.Parse(typeof(ProfileAttributes), values[i]);
                collectionsField.Add(profileValue, values[i]);
            }
            Collection = new ReadOnlyDictionary<ProfileAttributes, string>(collectionsField);
        }
    }

    internal class WebConfigLabels {
        internal const string AppSettings = "appSettings";
        internal const string ConnectionStrings = "connectionStrings";
        internal const string Key = "key";
        internal const string Value = "value";
        internal const string Name = "name";
        internal const string ConnectionString = "connectionString";
        /// <summary>
        /// These XPath expressions select every add element under appSettings and connectionStrings
        /// in the root configuration element, and the key, value, name and connectionString
        /// attributes are read from those nodes.
        /// </summary>
        internal const string AppSettingsPath = "/configuration/appSettings/add";
        internal const string ConnectionStringsPath = "/configuration/connectionStrings/add";
    }
}
