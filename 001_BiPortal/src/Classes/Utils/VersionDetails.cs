/*
 * Provides branding and version strings. DisplayName uses the PageTitle branding row, or a default
 * title with the assembly version appended; PageLogoUrl points to the stored PageLogo file or to a
 * default image; Version and RawVersion come from the executing assembly. The properties backed by
 * the database query it on every get.
 */
using BiPortal.Models;
using BiPortal.Models.Entities;
using BiPortal.Models.Enums;
using System.Linq;
using System.Reflection;

namespace BiPortal.Classes.Utils
{
    public class VersionDetails
    {
        public static string DisplayName
        {
            get
            {
                BiPortalDbContext ctx = new BiPortalDbContext();
                var brand = ctx.Branding.FirstOrDefault(x => x.Type == BrandingTypes.PageTitle.ToString());
                if (brand != null)
                    return brand.Value;
                return "Landeto Publish, Version " + Version;
            }
        }

        public static string PageLogoUrl
        {
            get
            {
                BiPortalDbContext ctx = new BiPortalDbContext();
                var file = ctx.Files.FirstOrDefault(x => x.FileTypeVal == StoredFileType.PageLogo.ToString());
                if (file == null)
                {
                    return "/Content/img/defaultfavicon.png";
                }

                // The v query value is the logo's byte length, so a replacement of a different
                // size gets a new URL and bypasses cached copies, while a same-size replacement
                // keeps the old URL.
                return string.Format("/api/branding/pagelogo.png?v={0}", file.Data.Length);
            }
        }

        public static string Version
        {
            get
            {
                var version = Assembly.GetExecutingAssembly().GetName().Version;
                // Version.ToString gives all four parts, such as 1.2.0.0.
                return version.ToString();
            }
        }

        public static System.Version RawVersion
        {
            get
            {
                return Assembly.GetExecutingAssembly().GetName().Version;
            }
        }
    }
}
