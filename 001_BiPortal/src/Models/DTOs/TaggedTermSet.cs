/*
 * Groups a list of term ids under one term set id.
 */
using System.Collections.Generic;

namespace BiPortal.Models.DTOs
{
    public class TaggedTermSet
    {
        public int TermSet { get; set; }
        public List<int> Terms { get; set; }

        /// <summary>
        /// Starts with TermSet 0 and an empty Terms list, so ids can be added at once without a
        /// null check.
        /// </summary>
        public TaggedTermSet()
        {
            TermSet = 0;
            Terms = new List<int>();
        }
    }
}
