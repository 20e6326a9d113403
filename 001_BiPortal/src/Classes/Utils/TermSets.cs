/*
 * Groups terms by term set: each call files one term's Id under the TaggedTermSet whose TermSet
 * equals the term's TermSetId, creating that entry the first time.
 */
using BiPortal.Models.DTOs;
using BiPortal.Models.Entities;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace BiPortal.Classes.Utils
{
    public class TermSets
    {
        /// <summary>
        /// The list is changed in place and returned, so the method fits as the step function of
        /// Enumerable.Aggregate. A term passed twice is listed twice.
        /// </summary>
        public List<TaggedTermSet> ConvertTermsToTaggedTermSets(List<TaggedTermSet> current, Term item)
        {
            TaggedTermSet existingTaggedTermSet = current.FirstOrDefault(x => x.TermSet == item.TermSetId);
            if (existingTaggedTermSet == null)
            {
                existingTaggedTermSet = new TaggedTermSet() { TermSet = item.TermSetId, Terms = new List<int>() { item.Id } };
                current.Add(existingTaggedTermSet);
            }
            else
            {
                existingTaggedTermSet.Terms.Add(item.Id);
            }
            return current;
        }
    }
}
