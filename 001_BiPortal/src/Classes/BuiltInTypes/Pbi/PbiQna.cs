/*
 * Power BI Q&A sub-type; both its library choice and its open-link flag follow
 * PbiSettings.IsProUsers, read each time.
 */
namespace BiPortal.Classes.BuiltInTypes.Pbi
{
    public class PbiQna : IBuiltInAssetType
    {
        private PbiSettings PbiSettings { get; set; }

        internal PbiQna(PbiSettings pbiSettings)
        {
            PbiSettings = pbiSettings;
        }

        public string SubType => "Q&A";
        public bool EnableOpenLink => PbiSettings.IsProUsers;

        public BuiltInAssetLibrary AssetLibrary
        {
            get
            {
                // Pro users get the first script, which needs neither a UPN nor a proxy. Otherwise
                // the second script needs a UPN and the configured proxy ids, and
                // RequiresOAuthProxy is true when that list is non-empty.
                return PbiSettings.IsProUsers
                    ? new BuiltInAssetLibrary("pbi-uod-qna.es5.min.js", "2.0.0", true, false, new System.Collections.Generic.List<int>(), 0)
                    : new BuiltInAssetLibrary("pbi-aod-qna.es5.min.js", "2.0.0", true, true, PbiSettings.OAuthProxyIds, 0);
            }
        }
    }
}
