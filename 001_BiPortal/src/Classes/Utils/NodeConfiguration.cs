/*
 * Reads this node's role from the NodeConfiguration app setting, accepting only "Standard" or
 * "Control" and throwing on anything else. IsStandard and IsControl repeat that read and
 * validation on every access.
 */
using System;
using System.Configuration;

namespace BiPortal.Classes.Utils
{
    public class NodeConfiguration
    {
        public const string ConfigurationKey = "NodeConfiguration";
        public const string SystemInstanceValueStandard = "Standard";
        public const string SystemInstanceValueControl = "Control";
        public static string GetNodeConfiguration()
        {
            var settingValue = ConfigurationManager.AppSettings.Get(ConfigurationKey);

            // The match is exact and case-sensitive, so "standard" is rejected.
            if (settingValue == null || (settingValue != SystemInstanceValueStandard && settingValue != SystemInstanceValueControl))
            {
                throw new Exception("Invalid Landeto Publish Configuration, please ensure your configuration contains a 'NodeConfiguration' setting and the value provided is valid.");
            }

            return settingValue;
        }
        #region HelperMethods
        /// <summary>
        /// An invalid setting makes these properties throw rather than return false.
        /// </summary>
        public static bool IsStandard => GetNodeConfiguration() == SystemInstanceValueStandard;
        public static bool IsControl => GetNodeConfiguration() == SystemInstanceValueControl;
        #endregion

    }
}
