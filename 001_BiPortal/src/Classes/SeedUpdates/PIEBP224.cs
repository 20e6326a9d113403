/*
 * Adds a page-title branding row, with equal current and default values, unless a branding row of
 * the PageTitle type already exists.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using BiPortal.Models;
using BiPortal.Models.Entities;
using BiPortal.Models.Enums;

namespace BiPortal.Classes.SeedUpdates
{
    class PIEBP224 : ISeedUpdate
    {
        public string StoryId => "PIEBP224";

        public PIEBP224()
        {
        }


        public void Run(BiPortalDbContext dbContext)
        {
            // Type is matched by the enum's string name, the same form written into the new row
            // below, so repeated runs find that row and add nothing.
            var branding = dbContext.Branding.FirstOrDefault(x => x.Type == BrandingTypes.PageTitle.ToString());
            if (branding != null)
            {
                return;
            }

            branding = new Branding
            {
                DisplayName = "Page Title",
                Name = "pageTitle",
                Value = "Landeto Publish",
                DefaultValue = "Landeto Publish",
                Type = BrandingTypes.PageTitle.ToString()
            };

            dbContext.Branding.Add(branding);

            dbContext.SaveChanges();
        }
    }
}
