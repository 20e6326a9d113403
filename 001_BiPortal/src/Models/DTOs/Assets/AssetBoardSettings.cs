using BiPortal.Models;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;

using DataModels = BiPortal.Models.DTOs.Assets;

namespace BiPortal.Models.DTOs.Assets
{


    /// <summary>
    /// This class represents the user settings to be used in the assets view
    /// If the User does not specify how they want to see the assets, this class returns a value of DEFAULTSORTING
    /// </summary>
    public class AssetBoardSettings
    {
        /// <summary>
        /// SystemInstance row names for the two board settings.
        /// </summary>
        internal const string SortingKey = "DefaultAssetView";
        internal const string LayoutKey = "AssetBoardView";
        internal const string DefaultLayout = "Card";
        internal const string DefaultSorting = "Alphabetical";
        public string Layout { get; set; }
        public string Sorting { get; set; }

        /// <summary>
        /// Each setting falls back to its default only when its row is missing. With no rows, the
        /// result is Layout "Card" and Sorting "Alphabetical".
        /// </summary>
        internal static async Task<DataModels.AssetBoardSettings> GetAsync(BiPortalDbContext ctx)
        {
            var settings = new DataModels.AssetBoardSettings();

            var sorting = await ctx.SystemInstance.FirstOrDefaultAsync(x => x.Name == DataModels.AssetBoardSettings.SortingKey);
            // A row that exists with a null Value gives null, not the default.
            if (sorting == null)
                settings.Sorting = DefaultSorting;
            else
                settings.Sorting = sorting.Value;

            var layout = await ctx.SystemInstance.FirstOrDefaultAsync(x => x.Name == DataModels.AssetBoardSettings.LayoutKey);
            if (layout == null)
                settings.Layout = DefaultLayout;
            else
                settings.Layout = layout.Value;

            return settings;

        }
    }
}
