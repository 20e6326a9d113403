/*
 * Request body for a bulk edit: the ids of the assets to change and the labelled values to apply.
 */
using System.Collections.Generic;


namespace BiPortal.Models.DTOs.Assets
{
    public class AssetBulkEditDto
    {
        public IList<int> AssetIds { get; set; }

        public IList<AssetBulkEditValueDto> Values { get; set; }
    }
}
