/*
 * Carries the fields entered when creating an asset through a wizard and checks its free text for
 * XSS before use. IsXssSafe tests Name, then Description, then each tag in turn.
 */
using BiPortal.Classes.Utils;
using BiPortal.Models.DTOs.Tags;
using System.Collections.Generic;

namespace BiPortal.Models.DTOs
{
    public class AssetWizard
    {
        public string Name { get; set; }

        public string Description { get; set; }

        public string Connection { get; set; }

        public IEnumerable<TagDto> Tags { get; set; }

        public List<string> Experts { get; set; }

        public int BiAssetTypeId { get; set; }

        public int DraftAreaId { get; set; }

        public string EmbedParameters { get; set; }

        /// <summary>
        /// Returns the first failing XssResult, so later fields are not checked once one fails.
        /// Tags must not be null or the foreach throws. With an empty Tags the Description result
        /// is returned.
        /// </summary>
        internal XssResult IsXssSafe()
        {
            XssResult result = XssHelper.IsXssSafe(Name);
            if (result.IsSafe == false) return result;

            result = XssHelper.IsXssSafe(Description);
            if (result.IsSafe == false) return result;

            foreach (TagDto tag in Tags)
            {
                result = tag.IsXssSafe();
                if (result.IsSafe == false) return result;
            }

            return result;
        }
    }
}
