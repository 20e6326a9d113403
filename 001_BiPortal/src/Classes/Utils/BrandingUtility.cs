using BiPortal.Models.Entities;
using System;
using System.Linq.Expressions;

namespace BiPortal.Classes.Utils
{
    public static class BrandingUtility
    {
        /// <summary>
        /// This method checks if the mimeType is a branding file or not.
        /// </summary>
        /// <param name="mimeType"> The mimeType to check </param>
        /// <returns> A boolean indicating wheather it's one of the more common formats for branding. </returns>
        public static bool GetIsBranding(string mimeType)
        {
            // Throws NullReferenceException when mimeType is null; comparison uses the current
            // culture's lowercasing.
            var lowerMime = mimeType.ToLower();
            // Generic application/octet-stream is treated as branding, so any file with that type
            // is classed as branding.
            if (!lowerMime.Equals("text/css".ToLower()) && !lowerMime.Equals("application/vnd.ms-fontobject".ToLower()) && !lowerMime.Equals("application/octet-stream".ToLower()) && !lowerMime.Equals("image/svg+xml".ToLower())
                && !lowerMime.Equals("application/font-sfnt".ToLower()) && !lowerMime.Equals("application/font-woff".ToLower()))
            {
                return false;
            }
            else return true;
        }

        /// <summary>
        /// Returns an expression filter that returns true if the StoredFile is not a branding file.
        /// </summary>
        /// <returns> Expression <bool, StoredFile> </returns>
        public static Expression<Func<StoredFile, bool>> GetIsBrandingExpression()
        {
            // The inverse of GetIsBranding: true means the file is not branding, so it can be used
            // directly in a Where clause to exclude branding files.
            return (file) =>
                !file.MimeType.ToLower().Equals("text/css".ToLower()) &&
                !file.MimeType.ToLower().Equals("application/vnd.ms-fontobject".ToLower()) &&
                !file.MimeType.ToLower().Equals("application/octet-stream".ToLower()) &&
                !file.MimeType.ToLower().Equals("image/svg+xml".ToLower()) &&
                !file.MimeType.ToLower().Equals("application/font-sfnt".ToLower()) &&
                !file.MimeType.ToLower().Equals("application/font-woff".ToLower());
        }
    }
}
