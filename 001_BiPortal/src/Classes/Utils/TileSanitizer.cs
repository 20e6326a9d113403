/*
 * Cleans tiles in place. HTML on Custom tiles goes through an HtmlSanitizer with an extended
 * allowlist. Every face's link is turned into an absolute URL with a permitted scheme, or emptied.
 * SanitizeTile runs the content step and then the link step, and both steps return silently when
 * the tile or its face collection is null.
 */
using BiPortal.Models.Entities;
using BiPortal.Models.Enums;
using Ganss.Xss;
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace BiPortal.Classes.Utils
{
    public static class TileSanitizer
    {
        public static void SanitizeTileContent(Tile tile)
        {
            // Only Custom tiles carry markup worth sanitizing, while links on every tile type are
            // still cleaned by SanitizeTileLinks.
            if (tile?.TileFaces == null || tile.TileType != TileTypes.Custom) return;

            // One sanitizer instance serves all faces of the tile.
            var sanitizer = GetSanitizer();

            foreach (TileFace tileFace in tile.TileFaces)
            {
                // Blank or whitespace-only HTML is left as it is.
                if (!string.IsNullOrWhiteSpace(tileFace.Html))
                {
                    tileFace.Html = sanitizer.Sanitize(tileFace.Html);
                }
            }
        }

        public static void SanitizeTileLinks(Tile tile)
        {
            if (tile?.TileFaces == null) return;

            foreach (TileFace tileFace in tile.TileFaces)
            {
                // Every link is reassigned, so a null or unusable link becomes an empty string.
                tileFace.Link = SanitizeTileUrl(tileFace.Link);
            }
        }

        public static void SanitizeTile(Tile tile)
        {
            SanitizeTileContent(tile);
            SanitizeTileLinks(tile);
        }

        private static string SanitizeTileUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
                return string.Empty;

            // Trimming first stops leading spaces from defeating the scheme test.
            url = url.Trim();

            // If no scheme is present, assume https
            if (!Regex.IsMatch(url, @"^[a-zA-Z]+://"))
            {
                url = "https://" + url;
            }

            // Attempt to create a valid URI
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri))
                return string.Empty;

            // Restrict unsafe schemes like javascript:, data:, etc.
            string[] unsafeSchemes = { "javascript", "data", "vbscript", "file", "about", "blob" };
            // The scheme is lower-cased before the lookup. Schemes not in this list, such as ftp,
            // pass through.
            if (unsafeSchemes.Contains(uri.Scheme.ToLower()))
                return string.Empty;

            // Returns Uri's canonical string, which can differ from the input; for example, an
            // upper-case host is lower-cased.
            return uri.ToString();
        }

        /// <summary>
        /// Builds a new sanitizer on each call. It starts from the library's default allowlists and
        /// adds style, SVG drawing tags, video, audio and canvas tags with their attributes, plus
        /// class and id. It is internal so other code in the assembly can apply the same policy.
        /// </summary>
        internal static HtmlSanitizer GetSanitizer()
        {
            var sanitizer = new HtmlSanitizer();

            // Allows embedded style elements in Custom tile markup.
            sanitizer.AllowedTags.Add("style");

            sanitizer.AllowedTags.Add("svg");
            sanitizer.AllowedTags.Add("path");
            sanitizer.AllowedTags.Add("circle");
            sanitizer.AllowedTags.Add("rect");
            sanitizer.AllowedTags.Add("line");
            sanitizer.AllowedTags.Add("ellipse");
            sanitizer.AllowedTags.Add("polygon");
            sanitizer.AllowedTags.Add("polyline");
            sanitizer.AllowedTags.Add("text");
            sanitizer.AllowedTags.Add("g");
            sanitizer.AllowedTags.Add("defs");
            sanitizer.AllowedTags.Add("use");
            sanitizer.AllowedTags.Add("linearGradient");
            sanitizer.AllowedTags.Add("radialGradient");
            sanitizer.AllowedTags.Add("stop");

            // Allowed SVG attributes
            sanitizer.AllowedAttributes.Add("viewBox");
            sanitizer.AllowedAttributes.Add("xmlns");
            sanitizer.AllowedAttributes.Add("fill");
            sanitizer.AllowedAttributes.Add("stroke");
            sanitizer.AllowedAttributes.Add("stroke-width");
            sanitizer.AllowedAttributes.Add("stroke-linecap");
            sanitizer.AllowedAttributes.Add("stroke-linejoin");
            sanitizer.AllowedAttributes.Add("d");
            sanitizer.AllowedAttributes.Add("cx");
            sanitizer.AllowedAttributes.Add("cy");
            sanitizer.AllowedAttributes.Add("r");
            sanitizer.AllowedAttributes.Add("rx");
            sanitizer.AllowedAttributes.Add("ry");
            sanitizer.AllowedAttributes.Add("x");
            sanitizer.AllowedAttributes.Add("x1");
            sanitizer.AllowedAttributes.Add("x2");
            sanitizer.AllowedAttributes.Add("y");
            sanitizer.AllowedAttributes.Add("y1");
            sanitizer.AllowedAttributes.Add("y2");
            sanitizer.AllowedAttributes.Add("points");
            sanitizer.AllowedAttributes.Add("transform");
            sanitizer.AllowedAttributes.Add("offset");
            sanitizer.AllowedAttributes.Add("stop-color");
            sanitizer.AllowedAttributes.Add("stop-opacity");
            sanitizer.AllowedAttributes.Add("opacity");
            sanitizer.AllowedAttributes.Add("fill-opacity");
            sanitizer.AllowedAttributes.Add("stroke-opacity");

            // Allowed media (video/audio) attributes
            sanitizer.AllowedAttributes.Add("src");
            sanitizer.AllowedAttributes.Add("width");
            sanitizer.AllowedAttributes.Add("height");
            sanitizer.AllowedAttributes.Add("autoplay");
            sanitizer.AllowedAttributes.Add("loop");
            sanitizer.AllowedAttributes.Add("muted");
            sanitizer.AllowedAttributes.Add("poster");
            sanitizer.AllowedTags.Add("video");
            sanitizer.AllowedTags.Add("audio");
            sanitizer.AllowedTags.Add("source");
            sanitizer.AllowedTags.Add("canvas");
            sanitizer.AllowedAttributes.Add("controls");

            // Add class and ID attributes
            sanitizer.AllowedAttributes.Add("class");
            sanitizer.AllowedAttributes.Add("id");

            return sanitizer;
        }
    }
}
