using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using BiPortal.Classes.Utils;
using BiPortal.Models.Entities;
using BiPortal.Models.Enums;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BiPortal.Tests
{
    // Runs code in a fresh app domain whose appSettings hold the given <add/> elements (settings
    // are read once per domain); the callback hands its result back with SetData("out", ...).
    // The database connection string is there for EF's configuration; nothing connects.
    internal static class ConfigDomain
    {
        internal static string Run(string appSettings, CrossAppDomainDelegate callback)
        {
            var configFile = Path.GetTempFileName();
            File.WriteAllText(configFile, $"<configuration><appSettings>{appSettings}</appSettings><connectionStrings><add name=\"BiPortalDb\" connectionString=\"Data Source=localhost\"/></connectionStrings></configuration>");
            var domain = AppDomain.CreateDomain("config", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = configFile });
            try
            {
                domain.DoCallBack(callback);
                return (string)domain.GetData("out");
            }
            finally
            {
                AppDomain.Unload(domain);
                File.Delete(configFile);
            }
        }

        internal static void Out(string value) => AppDomain.CurrentDomain.SetData("out", value);
    }

    // Lays out a site the way it is deployed (bin/ beside Content/, dist/): copies a folder of
    // 001_BiPortal next to the folder of the portal's assembly, as FileTools maps "~/..." outside
    // a request. The mapped path has backslashes, so the run needs MONO_IOMAP=all (as .ci/run sets).
    internal sealed class SiteFolder : IDisposable
    {
        private readonly string target;

        internal SiteFolder(string relative)
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "001_BiPortal"))) dir = dir.Parent;
            var source = Path.Combine(dir.FullName, "001_BiPortal", relative);
            var bin = Path.GetDirectoryName(new Uri(typeof(FileTools).Assembly.CodeBase).LocalPath);
            target = Path.GetFullPath(Path.Combine(bin, "..", relative.Split('/')[0]));
            Directory.CreateDirectory(Path.Combine(bin, "..", relative));
            foreach (var file in Directory.GetFiles(source))
                File.Copy(file, Path.Combine(bin, "..", relative, Path.GetFileName(file)), true);
        }

        public void Dispose() => Directory.Delete(target, true);
    }

    public class UtilsTests
    {
        // Posted names, descriptions, tags and comments are refused when the sanitizer would
        // remove anything; the error names what was found.
        [Fact]
        public void XssCheckPassesPlainMarkupAndNamesWhatItWouldRemove()
        {
            Assert.True(XssHelper.IsXssSafe("<b>Sales</b> & margins").IsSafe);

            var result = XssHelper.IsXssSafe("Sales<script>steal()</script>");
            Assert.False(result.IsSafe);
            Assert.StartsWith("Found invalid tag: script", result.Error);
        }

        // Tile links are cleaned on every tile type, while only Custom tiles have their markup
        // sanitized; a link without a scheme becomes https, and unsafe schemes are refused in any case.
        [Fact]
        public void TileLinksAreCleanedOnEveryTileTypeButMarkupOnlyOnCustomTiles()
        {
            var tile = new Tile
            {
                TileType = TileTypes.Asset,
                TileFaces = new List<TileFace>
                {
                    new TileFace { Html = "<script>x()</script>", Link = " portal.example.com/app " },
                    new TileFace { Link = "FILE://server/share/a.pbix" },
                    new TileFace { Link = null }
                }
            };

            TileSanitizer.SanitizeTile(tile);

            var faces = new List<TileFace>(tile.TileFaces);
            Assert.Equal("<script>x()</script>", faces[0].Html);
            Assert.Equal("https://portal.example.com/app", faces[0].Link);
            Assert.Equal(string.Empty, faces[1].Link);
            Assert.Equal(string.Empty, faces[2].Link);
        }

        private static Tile CustomTile(string html) => new Tile
        {
            TileType = TileTypes.Custom,
            TileFaces = new List<TileFace> { new TileFace { Html = html } }
        };

        // Tiles saved while tile JavaScript is off lose their scripts.
        [Fact]
        public void SanitizingACustomTileStripsItsScripts()
        {
            var tile = CustomTile("<p onclick=\"steal()\">Hi</p><script>steal()</script>");

            TileSanitizer.SanitizeTile(tile);

            Assert.Equal("<p>Hi</p>", Assert.Single(tile.TileFaces).Html);
        }

        // A posted tile layout is refused while a tile still holds what the sanitizer strips;
        // markup it allows (styles, SVG) passes.
        [Fact]
        public void TileLayoutCheckFindsScriptsButPassesAllowedMarkup()
        {
            Assert.True(TileHelpers.TileHasDangerousJavascript(CustomTile("<img src=\"x.png\" onerror=\"steal()\">")));
            Assert.False(TileHelpers.TileHasDangerousJavascript(CustomTile("<style>p{color:red}</style><svg viewBox=\"0 0 1 1\"><circle r=\"1\"></circle></svg><p class=\"a\">Hi</p>")));
        }

        // Every node decides Standard or Control from the NodeConfiguration setting; a missing or
        // differently cased value stops the portal.
        [Fact]
        public void NodeConfigurationAcceptsOnlyTheExactStandardOrControlValue()
        {
            Assert.Equal("Control True", ConfigDomain.Run("<add key=\"NodeConfiguration\" value=\"Control\"/>",
                () => ConfigDomain.Out(NodeConfiguration.GetNodeConfiguration() + " " + NodeConfiguration.IsControl)));

            CrossAppDomainDelegate read = () =>
            {
                try { ConfigDomain.Out(NodeConfiguration.IsStandard.ToString()); }
                catch (Exception ex) { ConfigDomain.Out(ex.Message); }
            };
            Assert.Contains("'NodeConfiguration' setting", ConfigDomain.Run("<add key=\"NodeConfiguration\" value=\"standard\"/>", read));
            Assert.Contains("'NodeConfiguration' setting", ConfigDomain.Run("", read));
        }

        // Uploaded images arrive as data URIs: the MIME type and bytes are read from them, and
        // branding images are resized to the requested size in the same format.
        [Fact]
        public void DataUriImageIsReadAndResized()
        {
            string dataUri;
            using (var image = new Bitmap(10, 10))
            using (var stream = new MemoryStream())
            {
                image.Save(stream, ImageFormat.Png);
                dataUri = "data:image/png;base64," + Convert.ToBase64String(stream.ToArray());
            }

            Assert.Equal("image/png", FileTools.GetMimeTypeFromDataUri(dataUri));
            Assert.Empty(FileTools.GetBase64FromDataUri("not a data uri"));

            using (var resized = new Bitmap(new MemoryStream(FileTools.GetResizedImageBase64FromDataUri(dataUri, 200, 60))))
            {
                Assert.Equal(new Size(200, 60), resized.Size);
                Assert.Equal(ImageFormat.Png.Guid, resized.RawFormat.Guid);
            }
        }

        // The asset library only takes script uploads (plain text counts), whatever the casing.
        [Fact]
        public void OnlyScriptMimeTypesCountAsJavascriptFiles()
        {
            Assert.True(FileTools.IsJavascriptFile("Application/JavaScript"));
            Assert.True(FileTools.IsJavascriptFile("text/plain"));
            Assert.False(FileTools.IsJavascriptFile("text/html"));
        }

        // The layouts link the bundles named in dist/webpack-assets.json, found beside bin/. Run in
        // its own domain: under Mono a System.Web HttpContext swaps the domain's configuration.
        [Fact]
        public void LayoutBundlesComeFromTheWebpackManifest()
        {
            using (new SiteFolder("dist"))
            {
                Assert.Equal("/dist/main.css /dist/vendor.js (none)", ConfigDomain.Run("", () =>
                {
                    var url = new UrlHelper(new RequestContext(new HttpContextWrapper(new HttpContext(new HttpRequest("", "http://localhost/", ""), new HttpResponse(TextWriter.Null))), new RouteData()));
                    ConfigDomain.Out($"{url.WebpackAsset(WebPackBuildType.Main, WebPackAssetType.Css)} {url.WebpackAsset(WebPackBuildType.Vendor, WebPackAssetType.Js)} {url.WebpackAsset(WebPackBuildType.Vendor, WebPackAssetType.Css) ?? "(none)"}");
                }));
            }
        }

        // Mail server settings are stored as JSON whose "Type" names the server kind, in any case.
        [Fact]
        public void StoredSettingsAreReadByNameAndAMissingOneAbortsTheSync()
        {
            var settings = JObject.Parse("{\"Type\":\"graphapi\"}");

            Assert.Equal(BiPortal.Classes.Notifications.Services.MailServerType.GraphApi,
                settings.GetValueAsType<string>("Type").ParseEnum<BiPortal.Classes.Notifications.Services.MailServerType>());
            Assert.Equal(0, settings.GetDefaultValueAsType<int>("Port"));
            Assert.Equal("Missing configuration parameter: Url, aborting sync.", Assert.Throws<Exception>(() => settings.GetValueAsType<string>("Url")).Message);
        }

        // Outgoing TLS: a certificate for another host is refused before any chain check, and a
        // chain fault other than an untrusted root (here an expired certificate) is refused
        // without consulting the trusted-root list in the database.
        [Fact]
        public void CertificatesWithAWrongNameOrAnExpiredChainAreRefused()
        {
            var validator = new CertificateValidator();
            var expired = new X509Certificate2(Convert.FromBase64String(ExpiredSelfSigned));

            Assert.False(validator.CertificateValidationCallback(null, expired, null, SslPolicyErrors.RemoteCertificateNameMismatch));
            Assert.False(validator.CertificateValidationCallback(null, expired, new X509Chain(), SslPolicyErrors.RemoteCertificateChainErrors));
        }

        // Self-signed, CN=x, valid 1-2 Jan 2020 only.
        private const string ExpiredSelfSigned = "MIIBATCBrAIBATANBgkqhkiG9w0BAQsFADAMMQowCAYDVQQDDAF4MB4XDTIwMDEwMTAwMDAwMFoXDTIwMDEwMjAwMDAwMFowDDEKMAgGA1UEAwwBeDBcMA0GCSqGSIb3DQEBAQUAA0sAMEgCQQDtbTpmL91fs4/8jO7is1EdO/gYs6SNzfJZj7pWoUqNg304SXr1UE3cfWUjIFauUshnuaFeFu0pn4t/9R4ZVD77AgMBAAEwDQYJKoZIhvcNAQELBQADQQAZwbSKGneoqytblcGVR6i7xPj6g4vJTwxSDi5kbdtgsRlZdRfpv7uUOzgRNNO48WB4gFyK4bA184kz3GFBxZ4Y";
    }
}
