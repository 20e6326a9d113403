/*
 * One face of a tile, carrying its HTML, background, link and display options, tied to its tile by
 * TileId.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace BiPortal.Models.Entities
{
    public class TileFace : SourcedRecord
    {
        public int FaceId { get; set; }
		public string Html { get; set; }
		public string BackgroundColour { get; set; }
		public string BackgroundImage { get; set; }
		public string Link { get; set; }
        public bool ShouldOpenLinkInNewTab { get; set; }
        public bool TileOverflow { get; set; }
        
        /// <summary>
        /// Not nullable, so each face belongs to exactly one tile.
        /// </summary>
        [ForeignKey("Tile")]
		public int TileId { get; set; }

		public virtual Tile Tile { get; set; }
    }
}
