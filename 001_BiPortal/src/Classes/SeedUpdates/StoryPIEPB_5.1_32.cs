/*
 * Rewrites tile face links and HTML from hash-style routes under "#/" to routes under "/app/".
 * Both passes match the site's own URL, with and without its scheme, as well as relative links.
 * ReplaceLinks handles the Link field and ReplaceLinksInHtml the Html field, and each saves its
 * own changes.
 */
using BiPortal.Models;
using System.Linq;

namespace BiPortal.Classes.SeedUpdates
{
    public class PIEPB132 : ISeedUpdate
    {
        public string StoryId => "PIEPB132";


        public PIEPB132()
        {

        }

        public void Run(BiPortalDbContext ctx)
        {
            string urlWithScheme = Classes.DirectoryServices.DirectoryServicesFactory.GetUrlAndScheme();
            string urlWithoutScheme = Classes.DirectoryServices.DirectoryServicesFactory.GetUrlWithoutScheme();
            ReplaceLinks(ctx, urlWithScheme, urlWithoutScheme);
            ReplaceLinksInHtml(ctx, urlWithScheme, urlWithoutScheme);
        }

        private void ReplaceLinks(BiPortalDbContext ctx, string urlWithScheme, string urlWithoutScheme)
        {
            // Each lookup is the site URL with "/#/" appended, so only links into this site's hash
            // routes are picked.
            string urlWithSchemeLookup = urlWithScheme + "/#/";
            string urlWithoutSchemeLookup = urlWithoutScheme + "/#/";

            // The filter runs in the query, so tile faces with other links are never loaded or
            // changed.
            var tileFaces = ctx.TileFaces.Where(x =>
                    x.Link.StartsWith(urlWithSchemeLookup) ||
                    x.Link.StartsWith(urlWithoutSchemeLookup) ||
                    x.Link.StartsWith("/#/") ||
                    x.Link.StartsWith("#/")
                    ).ToList();

            tileFaces.ForEach(x => {
                // Replace changes every "#/" in the link, not only the leading one. "/#/reports"
                // becomes "/app/reports", and "#/x" becomes "/app/x", matching the HTML rewrite.
                x.Link = (x.Link.StartsWith("#/") ? "/" : "") + x.Link.Replace("#/", "app/");
            });
            ctx.SaveChanges();
        }

        private void ReplaceLinksInHtml(BiPortalDbContext ctx, string urlWithScheme, string urlWithoutScheme)
        {
            string urlWithSchemeLookup = urlWithScheme + "/#/";
            string urlWithoutSchemeLookup = urlWithoutScheme + "/#/";

            // Only tile faces whose HTML holds one of these patterns are loaded: either site URL,
            // or a relative href in double or single quotes.
            var tileFaces = ctx.TileFaces.Where(x =>
                    x.Html.Contains(urlWithSchemeLookup) ||
                    x.Html.Contains(urlWithoutSchemeLookup) ||
                                        x.Html.Contains("href=\"/#/") ||
                    x.Html.Contains("href=\"#/") ||
                x.Html.Contains("href='/#/") ||
                    x.Html.Contains("href='#/")

                    ).ToList();

            tileFaces.ForEach(x => {
                // Absolute URLs are replaced first, and then the href forms, where both "/#/" and
                // a bare "#/" become "/app/", so href="#/x" becomes href="/app/x".
                x.Html = x.Html.Replace(urlWithScheme + "/#/", urlWithScheme + "/app/");
                x.Html = x.Html.Replace(urlWithoutScheme + "/#/", urlWithoutScheme + "/app/");

                x.Html = x.Html.Replace("href=\"/#/", "href=\"/app/");
                x.Html = x.Html.Replace("href='/#/", "href='/app/");

                x.Html = x.Html.Replace("href=\"#/", "href=\"/app/");
                x.Html = x.Html.Replace("href='#/", "href='/app/");

            });
            ctx.SaveChanges();
        }
    }
}
