/*
 * Gathers, for one id and name, the linked assets, tickets and discussions, each as an id, a
 * parent id and a label.
 */
using System.Collections.Generic;

namespace BiPortal.Models.DTOs
{
    public class TermAssociation
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public IEnumerable<TermAssociationItem> Assets { get; set; }
        public IEnumerable<TermAssociationItem> Tickets { get; set; }
        public IEnumerable<TermAssociationItem> Discussions { get; set; }
    }
}
