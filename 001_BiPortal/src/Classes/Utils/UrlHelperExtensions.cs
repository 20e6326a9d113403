/*
 * Resolves a webpack bundle URL from the manifest file, which is read and parsed again on every
 * call. The section is chosen by build type and then by asset type, both taken as lowercased enum
 * names, and the result is turned into an application URL with UrlHelper.Content.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Web.Mvc;

namespace BiPortal.Classes.Utils
{
    public static class UrlHelperExtensions
    {
        private const string assetsPath = "/dist/webpack-assets.json";

        public static string WebpackAsset(this UrlHelper urlHelper, WebPackBuildType buildType, WebPackAssetType assetType)
        {
            if (urlHelper == null) throw new ArgumentNullException(nameof(urlHelper));

            var webpackManifest = JObject.Parse(FileTools.ReadStringForFile(assetsPath));

            // Get environment:
            var environment = buildType.ToString().ToLowerInvariant();
            // The null-conditional gives null when the manifest has no section for the build type
            // or that section lacks the asset type; the method then returns null instead of
            // throwing.
            var manifestAssetSection = webpackManifest[environment]?[assetType.ToString().ToLowerInvariant()];
            return manifestAssetSection == null ? null : urlHelper.Content(manifestAssetSection.ToString());
        }
    }
}
