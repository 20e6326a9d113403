/*
 * Settings shared by the Pbi dashboard, report and tile types.
 */
using System.Collections.Generic;

namespace BiPortal.Classes.BuiltInTypes.Pbi
{
    public class PbiSettings
    {
        public bool IsProUsers { get; set; }
        public List<int> OAuthProxyIds { get; set; }

        public PbiSettings()
        {
            IsProUsers = false;
            // This list starts empty rather than null, so non-pro asset libraries get a list even
            // when no proxies are set.
            OAuthProxyIds = new List<int>();
        }
    }
}
