/*
 * Pairs one Source int with one Target int as a single link.
 */
namespace BiPortal.Models.DTOs
{
    public class EntityLinks
    {
        public int Source { get; set; }
        public int Target { get; set; }
    }
}
