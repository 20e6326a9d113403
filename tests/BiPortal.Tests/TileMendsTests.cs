using System.Collections.Generic;
using BiPortal.Classes.Utils;
using BiPortal.Models.Entities;
using BiPortal.Models.Enums;
using Xunit;

namespace BiPortal.Tests
{
    public class TileMendsTests
    {
        private static Tile CustomTile(string html) => new Tile
        {
            TileType = TileTypes.Custom,
            TileFaces = new List<TileFace> { new TileFace { Html = html, Link = "javascript:alert(1)" } }
        };

        // Tiles saved while tile JavaScript is off lose their scripts; the links are cleaned too.
        [Fact]
        public void SanitizingACustomTileStripsScriptsAndScriptLinks()
        {
            var tile = CustomTile("<p onclick=\"steal()\">Hi</p><script>steal()</script>");

            TileSanitizer.SanitizeTile(tile);

            var face = Assert.Single(tile.TileFaces);
            Assert.Equal("<p>Hi</p>", face.Html);
            Assert.Equal(string.Empty, face.Link);
        }

        // A posted tile layout is refused while a tile still holds what the sanitizer strips;
        // markup it allows (styles, SVG) passes.
        [Fact]
        public void TileLayoutCheckFindsScriptsButPassesAllowedMarkup()
        {
            Assert.True(TileHelpers.TileHasDangerousJavascript(CustomTile("<img src=\"x.png\" onerror=\"steal()\">")));
            Assert.False(TileHelpers.TileHasDangerousJavascript(CustomTile("<style>p{color:red}</style><svg viewBox=\"0 0 1 1\"><circle r=\"1\"></circle></svg><p class=\"a\">Hi</p>")));
        }
    }
}
