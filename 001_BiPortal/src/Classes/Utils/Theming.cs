/*
 * Builds stylesheet URLs from Branding rows. One is a LESS URL whose query string carries every
 * LessColor and LessSetting name/value pair; the other is a combined custom-CSS URL stamped with
 * the CustomCssVersion value. Each call opens and disposes its own context.
 */
using BiPortal.Models;
using BiPortal.Models.Entities;
using BiPortal.Models.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;

namespace BiPortal.Classes.Utils
{
    public class Theming
    {
        /// <summary>
        /// Evaluated once when the type is first used, so the version stays fixed for the life of
        /// the process.
        /// </summary>
        static string LessPath = $"/Content/less/style.less?v={VersionDetails.Version}";
        static string CustomPath = @"/api/branding/combinedcss?v={0}";

        public static string LessUrl()
        {
            List<Branding> settings;
            BiPortalDbContext context = null;
            try
            {
                context = new BiPortalDbContext();
                settings = context.Branding.Where(x => x.Type == BrandingTypes.LessColor.ToString() || x.Type == BrandingTypes.LessSetting.ToString()).ToList();
            }
            finally
            {
                // The finally block disposes the context even when the query throws; ToList has
                // already run the query by this point.
                if (context != null) context.Dispose();
            }
            
            string output;
            if (settings.Count == 0)
            {
                output = LessPath;
            }
            else
            {
                // Names and values are URL-encoded, so Name "primary" with Value "#fff" becomes
                // "primary=%23fff", appended after the v parameter with "&".
                string parameters = string.Join("&", settings.Select(x => HttpUtility.UrlEncode(x.Name) + "=" + HttpUtility.UrlEncode(x.Value)));
                output = $"{LessPath}&{parameters}";
            }
            return output;
        }

        public static string CustomUrl()
        {
            string output = string.Empty;
            BiPortalDbContext context = null;
            try
            {
                context = new BiPortalDbContext();
                Branding version = context.Branding.FirstOrDefault(x => x.Type == BrandingTypes.CustomCssVersion.ToString());
                // A CustomCssVersion row is required; without one, version is null and this line
                // throws.
                output = String.Format(CustomPath, version.Value);
            }
            finally
            {
                if (context != null) context.Dispose();
            }

            return output;
        }
    }
}
