using BiPortal.Models.Entities;
using BiPortal.Models.Enums;

namespace BiPortal.Classes.Utils
{
    public static class TileHelpers
    {
        /// <summary>
        /// True when TileSanitizer's content pass would remove anything from a face of this tile,
        /// so the markup still holds what the sanitizer strips (scripts, event handlers). Any
        /// removal counts, as in XssHelper.
        /// </summary>
        public static bool TileHasDangerousJavascript(Tile tile)
        {
            if (tile?.TileFaces == null || tile.TileType != TileTypes.Custom) return false;

            bool removed = false;
            var sanitizer = TileSanitizer.GetSanitizer();
            sanitizer.RemovingTag += (sender, e) => removed = true;
            sanitizer.RemovingAttribute += (sender, e) => removed = true;
            sanitizer.RemovingAtRule += (sender, e) => removed = true;
            sanitizer.RemovingStyle += (sender, e) => removed = true;
            sanitizer.RemovingCssClass += (sender, e) => removed = true;

            foreach (TileFace tileFace in tile.TileFaces)
            {
                if (!string.IsNullOrWhiteSpace(tileFace.Html))
                    sanitizer.Sanitize(tileFace.Html);
            }

            return removed;
        }
    }
}
