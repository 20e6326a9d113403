/*
 * Rebrands an installation in several steps. It adds a default logo file, moves several branding
 * defaults to new values, and rewrites names, a domain and a colour in mail templates and tile
 * HTML. Each step saves separately and quietly skips work when its rows are missing.
 */
using BiPortal.Models;
using BiPortal.Models.Entities;
using System;
using System.Linq;
using System.Web;
using BiPortal.Classes.Utils;
using BiPortal.Models.Enums;

namespace BiPortal.Classes.SeedUpdates
{
    public class LP815 : ISeedUpdate
    {
        public string StoryId
        {
            get { return "LP815"; }
        }
    
        public void Run(BiPortalDbContext ctx)
        {
            UploadImage(ctx);
            UpdateDefaults("color-accent", BrandingTypes.LessColor, "#fbad45", ctx);
            UpdateDefaults("background-logo-color", BrandingTypes.LessColor, "#ffcc06", ctx);
            UpdateDefaults("color-logo", BrandingTypes.LessColor, "#ffffff", ctx);
            UpdateDefaults("Title", BrandingTypes.Title, "Landeto Publish", ctx);
            UpdateDefaults("pageTitle", BrandingTypes.PageTitle, "Landeto Publish", ctx);
            UpdateTemplates(ctx);
            UpdateTiles(ctx);
        }

        private void UploadImage(BiPortalDbContext ctx)
        {
            // The logo is added only when the Title setting still holds the old default title and
            // no branding logo file is stored yet. Customised installations therefore keep their
            // own logo.
            var title = ctx.Branding.SingleOrDefault(x => x.Name == "Title" && x.Type == BrandingTypes.Title.ToString());
            if (title == null)
            {
                return;
            }
            if (title.Value != "Enterprise BI Portal")
            {
                return;
            }
            var currentLogo = ctx.Files.FirstOrDefault(x => x.FileTypeVal == StoredFileType.BrandingLogo.ToString());
            if (currentLogo != null)
            {
                return;
            }
            var image = FileTools.ReadBytesForFile("~/Content/img/defaultlogo.png");
            var lmLogo = new StoredFile
            {
                SourceSystemId = 1,
                Filename = "defaultlogo.png",
                Data = image,
                FileType = StoredFileType.BrandingLogo,
                MimeType = "image/png"
            };
            ctx.Files.Add(lmLogo);
            ctx.SaveChanges();
        }


        private void UpdateDefaults(string name, BrandingTypes type, string newValue, BiPortalDbContext ctx)
        {
            // SingleOrDefault throws if two branding rows share the same name and type.
            var cssSetting = ctx.Branding.SingleOrDefault(x => x.Name == name && x.Type == type.ToString());
            if (cssSetting == null)
            {
                return;
            }

            // Only values still equal to the old default follow the new default, while
            // DefaultValue is updated either way. For example, with DefaultValue "A" and newValue
            // "C", a Value of "A" becomes "C", but a Value of "B" stays "B".
            if (cssSetting.Value == cssSetting.DefaultValue)
            {
                cssSetting.Value = newValue;
            }

            cssSetting.DefaultValue = newValue;
            ctx.SaveChanges();
        }


        private void UpdateTemplates(BiPortalDbContext ctx)
        {
            var templates = ctx.MailTemplates;
            foreach (var template in templates)
            {
                // Replacements run from the longest phrase to the shortest, so "the Enterprise BI
                // Portal" is consumed whole before "Enterprise BI Portal" and then "BI Portal" are
                // matched. Replacing "BI Portal" first would leave "the Enterprise" in front of
                // the new name.
                template.Body = template.Body.Replace("the Enterprise BI Portal", "Landeto Publish");
                template.Body = template.Body.Replace("Enterprise BI Portal", "Landeto Publish");
                template.Body = template.Body.Replace("Enteprrise BI Portal", "Landeto Publish");
                template.Body = template.Body.Replace("BI Portal", "Landeto Publish");

                template.Body = template.Body.Replace("cysatec.com", "loomesoftware.com");
                template.Body = template.Body.Replace("EXAMPLE VENDOR", "LANDETO SOFTWARE");
                template.Body = template.Body.Replace("#f6a821", "#fbad45");

                // Subjects get only the two full-name replacements, not the short phrase, the
                // domain or the colour.
                template.Subject = template.Subject.Replace("the Enterprise BI Portal", "Landeto Publish");
                template.Subject = template.Subject.Replace("Enterprise BI Portal", "Landeto Publish");
            }
            ctx.SaveChanges();
        }

        private void UpdateTiles(BiPortalDbContext ctx)
        {
            // The Contains filter runs in the database, so only tiles holding the phrase are
            // loaded and changed.
            var tiles = ctx.TileFaces.Where(x => x.Html.Contains("the Enterprise BI Portal"));
            foreach (var tile in tiles)
            {
                tile.Html = tile.Html.Replace("the Enterprise BI Portal", "Landeto Publish");
            }

            ctx.SaveChanges();
        }
    }
}
