/*
 * Records that a user Guid marked an asset Id as a favourite.
 */
using System;

namespace BiPortal.Models.Entities
{
    public class UserFavourites : SourcedRecord
    {
        public Guid User { get; set; }
        public int AssetId { get; set; }
    }
}
