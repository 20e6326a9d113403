/*
 * Pairs a TermSet int with a sequence of Terms objects, each holding one TermId.
 */
using System.Collections.Generic;

namespace BiPortal.Models.DTOs
{
    public class TermTermSets
    {
        public int TermSet { get; set; }
        public IEnumerable<Terms> Terms { get; set; }
    }
}
