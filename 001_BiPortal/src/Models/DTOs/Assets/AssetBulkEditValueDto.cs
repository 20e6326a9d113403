/*
 * One field in a bulk edit, named by Label, with a Type string and its values held as strings.
 */
using System.Collections.Generic;

namespace BiPortal.Models.DTOs.Assets
{
    public class AssetBulkEditValueDto
    {
        public string Label { get; set; }
        public string Type { get; set; }
        public IList<string> Values { get; set; }
    }
}
