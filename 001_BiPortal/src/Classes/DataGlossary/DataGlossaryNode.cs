/*
 * A graph vertex that holds its id, the signed depth set by the last search that reached it, and
 * the sets of nodes linked into it and out of it.
 */
using System.Collections.Generic;

namespace BiPortal.Classes.DataGlossary
{
    /// <summary>
    /// DataGlossaryNode - Node implementation used in DataGlossaryGraph
    /// </summary>
    internal class DataGlossaryNode
    {
        public int Vertex { get; set; }
        public int Depth { get; set; }
        public ISet<DataGlossaryNode> Incoming { get; set; } = new HashSet<DataGlossaryNode>();
        public ISet<DataGlossaryNode> Outgoing { get; set; } = new HashSet<DataGlossaryNode>();
        public override int GetHashCode() => Vertex;
    }
}
