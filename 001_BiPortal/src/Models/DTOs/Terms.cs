/*
 * Holds one TermId; TermTermSets lists these under a term set.
 */
using System.Net.NetworkInformation;

namespace BiPortal.Models.DTOs
{
    public class Terms
    {
        public int TermId { get; set; }
    }
}
