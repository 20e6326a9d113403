/*
 * Tile placed on a tile layout, holding its grid position, size, transition settings and faces,
 * with the tile type stored as text.
 */
using BiPortal.Classes.Utils;
using BiPortal.Models.Enums;
using BiPortal.Models.Extensions;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace BiPortal.Models.Entities
{
    public class Tile : SourcedRecord
    {
        public string TransitionType { get; set; }
		public int TransitionDelay { get; set; }
		public int TransitionTime { get; set; }
		public bool TransitionPauseOnHover { get; set; }
		public int Column { get; set; }
		public int Row { get; set; }
		public int Width { get; set; }
		public int Height { get; set; }

        /// <summary>
        /// The column defaults to 'Default', so rows inserted without a type still hold text for
        /// TileType to parse.
        /// </summary>
        [SqlDefaultValue(DefaultValue = "'Default'")]
        public string TileTypeVal { get; set; }
        /// <summary>
        /// No longer used. TileFaces now have associated ids
        /// </summary>
        [Obsolete("This field is no longer in use, to be removed in a future version")]
        [SqlDefaultValue(DefaultValue = "0")]
        public int AssociatedId { get; set; }

        /// <summary>
        /// Left out of both the database mapping and JSON; TileTypeVal is what gets stored and
        /// serialised.
        /// </summary>
        [NotMapped]
        [JsonIgnore]
        public TileTypes TileType
        {
            get { return TileTypeVal.ParseEnum<TileTypes>(); }
            set { TileTypeVal = value.ToString(); }
        }

        /// <summary>
        /// TileLayoutId is required, so each tile belongs to exactly one layout.
        /// </summary>
        [ForeignKey("TileLayout")]
        public int TileLayoutId { get; set; }
        public virtual TileLayout TileLayout { get; set; }

        public virtual ICollection<TileFace> TileFaces { get; set; }
    }
}
