/*
 * Named, ordered layout of tiles with audience and delegation text and a free-form Data string.
 */
using BiPortal.Classes.Utils;
using BiPortal.Models.Enums;
using BiPortal.Models.Extensions;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace BiPortal.Models.Entities
{
    public class TileLayout : SourcedRecord
	{
		public int DisplayOrder { get; set; }
		public string Name { get; set; }
		public string Audiences { get; set; }
		public string Delegation { get; set; }

		public virtual ICollection<Tile> Tiles { get; set; }

		public string TileLayoutTypeVal { get; set; }

		/// <summary>
		/// TileLayoutType is neither stored nor serialised; it parses TileLayoutTypeVal on read and
		/// writes the enum name back on set.
		/// </summary>
		[JsonIgnore]
		[NotMapped]
		public TileLayoutTypes TileLayoutType
		{
			get { return TileLayoutTypeVal.ParseEnum<TileLayoutTypes>(); }
			set { TileLayoutTypeVal = value.ToString(); }
		}

		public string Data { get; set; }
	}
}
