using System.Linq;
using BiPortal.Classes.Content;
using BiPortal.Classes.Utils;
using BiPortal.Models;

namespace BiPortal.Migrations
{
    internal sealed partial class Configuration
    {
        /// <summary>
        /// The default layouts (Getting Started with its tiles, then My Favourites) are seeded only
        /// into an empty TileLayouts table and, like the tile images, not on control nodes.
        /// </summary>
        private void SeedDefaultTileConfiguration(BiPortalDbContext dbContext)
        {
            if (NodeConfiguration.IsControl || dbContext.TileLayouts.Any()) return;

            dbContext.TileLayouts.Add(Tiles.GettingStarted());
            dbContext.TileLayouts.Add(Tiles.MyFavourites());
            dbContext.SaveChanges();
        }
    }
}
