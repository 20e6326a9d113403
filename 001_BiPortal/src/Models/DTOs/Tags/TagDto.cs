/*
 * Tag as exchanged with the client: its id, value, publish state and related assets, plus an XSS
 * check of its text.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using Tag = BiPortal.Models.Entities.Tag;

using BiPortal.Classes.Utils;

namespace BiPortal.Models.DTOs.Tags
{
    public class TagDto
    {

        public int Id { get; set; }
        public string Value { get; set; }

        public bool IsPublished { get; set; }

        [JsonProperty]
        public IEnumerable<BIAssetDto> Assets { get; set; }

        /// <summary>
        /// Only Value is checked; the related assets are not looked at.
        /// </summary>
        internal XssResult IsXssSafe()
        {
            return XssHelper.IsXssSafe(Value);
        }
    }
}
