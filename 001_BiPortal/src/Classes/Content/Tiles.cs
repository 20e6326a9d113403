/*
 * Builds the two default tile layouts: a Getting Started board of six custom tiles and an empty My
 * Favourites asset board. The Getting Started tiles take their front-face HTML from files in a
 * fixed template folder, and ReadHtmlFromFile is called for each of them on every call. Every
 * layout, tile and face is a new object with id 0. Children are linked to their parents only by
 * nesting, not by key. GettingStarted stamps the source system id on the children after the
 * initializer has built them.
 */
namespace BiPortal.Classes.Content
{
	#region Using Directives

	using BiPortal.Classes.Utils;
	using BiPortal.Models.Entities;
	using BiPortal.Models.Enums;

	using System.Collections.Generic;

	#endregion

	/// <summary>
	/// Has only static members and holds no state besides the template folder.
	/// </summary>
	public class Tiles
    {
        #region Members
        
        /// <summary>
        /// App-relative folder holding the Tile1 to Tile6 HTML templates. ReadHtmlFromFile appends
        /// a slash, the tile name and .html.
        /// </summary>
        private static readonly string _templatePath = "~/Content/SeededTiles";

        #endregion

        #region Public Methods

        /// <summary>
        /// Returns a fresh layout on each call, so callers may change or save it without affecting
        /// later results.
        /// </summary>
        public static TileLayout GettingStarted()
        {

            // The six tiles fill a block 11 columns wide and 12 rows high with no overlap. Columns
            // 0 to 3 stack heights 3, 3 and 6 starting at rows 0, 3 and 6. Columns 4 to 7 stack
            // heights 8 and 4 starting at rows 0 and 8. Columns 8 to 10 hold one tile of height
            // 12. Audiences and Delegation hold empty JSON arrays as text.
            var tileLayout = new TileLayout
            {
                Id = 0,
                DisplayOrder = 1,
                Name = "Getting Started",
                Audiences = "[]",
                Delegation = "[]",
                
                // BiPortal
                SourceSystemId = 1,
                TileLayoutType = TileLayoutTypes.Tiles,
                
                Tiles = new List<Tile>()
                {
                    // Main header
                    new Tile()
                    {
                        // Each tile uses the same transition settings, with TransitionType none.
                        // Each carries two faces: face 0 with template HTML and its own colour,
                        // and face 1 with empty HTML on #44464f.
                        Id = 0,
                        TransitionType = "none",
                        TransitionDelay = 5000,
                        TransitionTime = 1000,
                        TransitionPauseOnHover = false,
                        Column = 0,
                        Row = 0,
                        Width = 4,
                        Height = 3,
                        TileType = TileTypes.Custom,
                        TileFaces = new List<TileFace>()
                        { 
                            new TileFace()
                            {
                                // Face 0 of the main header, with HTML from
                                // ~/Content/SeededTiles/Tile1.html. Id and TileId stay 0 because
                                // the face is tied to its tile only by nesting.
                                Id = 0,
                                TileId = 0,
                                FaceId = 0,
                                Html = ReadHtmlFromFile("Tile1"),
                                BackgroundColour = "#3c3f47",
                                BackgroundImage = null,
                                Link = null,
                                ShouldOpenLinkInNewTab = false
                            },
                            new TileFace()
                            {
                                Id = 0,
                                TileId = 0,
                                FaceId = 1,
                                Html = "",
                                BackgroundColour = "#44464f",
                                BackgroundImage = null,
                                Link = null,
                                ShouldOpenLinkInNewTab = false
                            }
                        }
                    },
                    // Content Spotlight
                    new Tile()
                    {
                        Id = 0,
                        TransitionType = "none",
                        TransitionDelay = 5000,
                        TransitionTime = 1000,
                        TransitionPauseOnHover = false,
                        Column = 4,
                        Row = 0,
                        Width = 4,
                        Height = 8,
                        TileType = TileTypes.Custom,
                        TileFaces = new List<TileFace>()
                        {
                            new TileFace()
                            {
                                // Tile2.html fills the tallest tile in the middle column, rows 0
                                // to 7.
                                Id = 0,
                                TileId = 0,
                                FaceId = 0,
                                Html = ReadHtmlFromFile("Tile2"),
                                BackgroundColour = "#559771",
                                BackgroundImage = null,
                                Link = null,
                                ShouldOpenLinkInNewTab = false
                            },
                            new TileFace()
                            {
                                Id = 0,
                                TileId = 0,
                                FaceId = 1,
                                Html = "",
                                BackgroundColour = "#44464f",
                                BackgroundImage = null,
                                Link = null,
                                ShouldOpenLinkInNewTab = false
                            }
                        }
                    },
                    // Top News
                    new Tile()
                    {
                        Id = 0,
                        TransitionType = "none",
                        TransitionDelay = 5000,
                        TransitionTime = 1000,
                        TransitionPauseOnHover = false,
                        Column = 8,
                        Row = 0,
                        Width = 3,
                        Height = 12,
                        TileType = TileTypes.Custom,
                        TileFaces = new List<TileFace>()
                        {
                            new TileFace()
                            {
                                // Tile3.html fills the full-height right column, which is three
                                // columns wide where the others are four.
                                Id = 0,
                                TileId = 0,
                                FaceId = 0,
                                Html = ReadHtmlFromFile("Tile3"),
                                BackgroundColour = "#285793",
                                BackgroundImage = null,
                                Link = null,
                                ShouldOpenLinkInNewTab = false
                            },
                            new TileFace()
                            {
                                Id = 0,
                                TileId = 0,
                                FaceId = 1,
                                Html = "",
                                BackgroundColour = "#44464f",
                                BackgroundImage = null,
                                Link = null,
                                ShouldOpenLinkInNewTab = false
                            }
                        }
                    },
                    // Need Help/Support
                    new Tile()
                    {
                        Id = 0,
                        TransitionType = "none",
                        TransitionDelay = 5000,
                        TransitionTime = 1000,
                        TransitionPauseOnHover = false,
                        Column = 0,
                        Row = 3,
                        Width = 4,
                        Height = 3,
                        TileType = TileTypes.Custom,
                        TileFaces = new List<TileFace>()
                        {
                            new TileFace()
                            {
                                // Tile4.html, directly under the main header in rows 3 to 5.
                                Id = 0,
                                TileId = 0,
                                FaceId = 0,
                                Html = ReadHtmlFromFile("Tile4"),
                                BackgroundColour = "#3c3f47",
                                BackgroundImage = null,
                                Link = null,
                                ShouldOpenLinkInNewTab = false
                            },
                            new TileFace()
                            {
                                Id = 0,
                                TileId = 0,
                                FaceId = 1,
                                Html = "",
                                BackgroundColour = "#44464f",
                                BackgroundImage = null,
                                Link = null,
                                ShouldOpenLinkInNewTab = false
                            }
                        }
                    },
                    // BiPortal Upcoming Features
                    new Tile()
                    {
                        Id = 0,
                        TransitionType = "none",
                        TransitionDelay = 5000,
                        TransitionTime = 1000,
                        TransitionPauseOnHover = false,
                        Column = 0,
                        Row = 6,
                        Width = 4,
                        Height = 6,
                        TileType = TileTypes.Custom,
                        TileFaces = new List<TileFace>()
                        {
                            new TileFace()
                            {
                                // Tile5.html, the bottom of the left column in rows 6 to 11.
                                Id = 0,
                                TileId = 0,
                                FaceId = 0,
                                Html = ReadHtmlFromFile("Tile5"),
                                BackgroundColour = "#4387a4",
                                BackgroundImage = null,
                                Link = null,
                                ShouldOpenLinkInNewTab = false
                            },
                            new TileFace()
                            {
                                Id = 0,
                                TileId = 0,
                                FaceId = 1,
                                Html = "",
                                BackgroundColour = "#44464f",
                                BackgroundImage = null,
                                Link = null,
                                ShouldOpenLinkInNewTab = false
                            }
                        }
                    },
                    // Quick Link 1
                    new Tile()
                    {
                        Id = 0,
                        TransitionType = "none",
                        TransitionDelay = 5000,
                        TransitionTime = 1000,
                        TransitionPauseOnHover = false,
                        Column = 4,
                        Row = 8,
                        Width = 4,
                        Height = 4,
                        TileType = TileTypes.Custom,
                        TileFaces = new List<TileFace>()
                        {
                            new TileFace()
                            {
                                // Tile6.html, under the spotlight tile in rows 8 to 11 of the
                                // middle column.
                                Id = 0,
                                TileId = 0,
                                FaceId = 0,
                                Html = ReadHtmlFromFile("Tile6"),
                                BackgroundColour = "#585049",
                                BackgroundImage = null,
                                Link = null,
                                ShouldOpenLinkInNewTab = false
                            },
                            new TileFace()
                            {
                                Id = 0,
                                TileId = 0,
                                FaceId = 1,
                                Html = "",
                                BackgroundColour = "#44464f",
                                BackgroundImage = null,
                                Link = null,
                                ShouldOpenLinkInNewTab = false
                            }
                        }
                    }
                }
            };

            // The object initializer sets SourceSystemId only on the layout, so this loop copies
            // the same value 1 onto each tile and each face. The value is a literal, so changing
            // the layout's value above also requires changing it here.
            foreach (var tile in tileLayout.Tiles)
            {
                tile.SourceSystemId = 1;
                // Reaches both faces of each tile, including the blank face 1.
                foreach (var tileFace in tile.TileFaces)
                {
                    tileFace.SourceSystemId = 1;
                }
            }

            // The layout now carries source system 1 at all three levels: layout, tiles and faces.
            return tileLayout;
        }

        /// <summary>
        /// Returns the second board, ordered after Getting Started by DisplayOrder 2, as an asset
        /// board with no tiles.
        /// </summary>
        public static TileLayout MyFavourites()
        {

            // Unlike GettingStarted, nothing here sets SourceSystemId on children, because the
            // tile list is empty. Data is a JSON settings string naming the /favourites URL with
            // the query navterm=-1 and isPublished=true. It also sets sorting Alphabetical, layout
            // Card and renderSorting true.
            return new TileLayout
            {
                Id = 0,
                DisplayOrder = 2,
                Name = "My Favourites",
                Audiences = "[]",
                Delegation = "[]",

                // BiPortal
                SourceSystemId = 1,
                TileLayoutType = TileLayoutTypes.AssetBoard,
                Data = "{\"url\":\"/favourites?navterm=-1&isPublished=true\",\"sorting\":\"Alphabetical\",\"layout\":\"Card\",\"renderSorting\":true}",
                Tiles = new List<Tile>()
                {

                }
            };
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Builds the path by joining the folder, the name and .html. For example, Tile3 gives
        /// ~/Content/SeededTiles/Tile3.html. The method returns whatever FileTools reads from that
        /// path.
        /// </summary>
        private static string ReadHtmlFromFile(string tileName)
        {   
            return FileTools.ReadStringForFile(_templatePath + "/" + tileName + ".html");
        }

        #endregion
    }
}
