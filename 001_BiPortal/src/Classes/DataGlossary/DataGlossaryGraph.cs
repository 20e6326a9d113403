/*
 * Builds a directed graph over integer ids and finds the ids related to a start id, along with
 * each one's signed distance from it. AddEdge fills the shared node dictionary. ProcessNodeSearch
 * walks that dictionary recursively through ProcessNode, which adds each id it reaches once to an
 * output list. ProcessNode also stores a depth on the node itself, negative for steps back along
 * incoming edges and positive for steps along outgoing ones. The entity overload runs that search
 * and copies the stored depths onto matching entities.
 */
using BiPortal.Interfaces.DataGlossary;
using BiPortal.Models.DTOs;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace BiPortal.Classes.DataGlossary
{
    /// <summary>
    /// Implements IDataGlossaryGraph
    /// </summary>
    public class DataGlossaryGraph : IDataGlossaryGraph
    {
        /// <summary>
        /// Fixed per instance. MaintainDirection keeps each branch moving one way after the first
        /// step, while IgnoreDirection lets every node expand both ways.
        /// </summary>
        private readonly TraverseSetting traverseSetting;
        #region Constructors
        public DataGlossaryGraph(TraverseSetting traverseSetting = TraverseSetting.MaintainDirection)
        {
            this.traverseSetting = traverseSetting;
            Nodes = new Dictionary<int, DataGlossaryNode>();
        }
        #endregion

        #region Properties
        private IDictionary<int, DataGlossaryNode> Nodes { get; set; }
        #endregion

        #region Methods
        //  addEdge(): passing the directions considered as deps -> dependent
        public void AddEdge(int source, int target)
        {
            // Nodes are created on first mention, so edges can be added in any order. Adding the
            // same pair again changes nothing, because the same instances go into sets that
            // already hold them.
            DataGlossaryNode sourceNode;
            if (!Nodes.TryGetValue(source, out sourceNode))
            {
                sourceNode = Nodes[source] = new DataGlossaryNode { Vertex = source };
            }

            DataGlossaryNode targetNode;
            if(!Nodes.TryGetValue(target, out targetNode))
            {
                targetNode = Nodes[target] = new DataGlossaryNode { Vertex = target };
            }

            sourceNode.Outgoing.Add(targetNode);
            targetNode.Incoming.Add(sourceNode);
        }

        public IEnumerable<int> ProcessNodeSearch(int startVertex, int? maxDepth = null)
        {
            var result = new List<int>();

            // An id with no edges is still returned on its own, and it becomes the start at depth
            // 0 searched both ways otherwise.
            if (!Nodes.ContainsKey(startVertex))
            {
                result.Add(startVertex);
            }
            else
            {
                ProcessNode(result, 0, maxDepth, Nodes[startVertex], DataGlossarySearchConfig.BOTH);
            }

            return result;
        }

        public IEnumerable<EntityGraphDto> ProcessNodeSearch(
            IEnumerable<EntityGraphDto> entitySource,
            EntityGraphDto startingNode,
            int? maxDepth = null)
        {
            int startVertex = startingNode.EntityId;

            IEnumerable<int> relatedEntityIds = ProcessNodeSearch(startVertex, maxDepth);

            // Keeps entitySource's order and keeps only entities whose id the search returned; ids
            // outside the graph get depth 0. The filter and the Depth assignment run when the
            // result is enumerated.
            return entitySource.Where(entity => relatedEntityIds.Contains(entity.EntityId)).Select(entity =>
            {
                entity.Depth = Nodes.ContainsKey(entity.EntityId) ? Nodes[entity.EntityId].Depth : 0;
                return entity;
            });
        }
        #endregion

        #region Helper Methods
        //  process_node - algorithm based on the following research paper:
        //  https://arxiv.org/ftp/arxiv/papers/1201/1201.4989.pdf
        private void ProcessNode(IList<int> output, 
                                 int depth, 
                                 int? maxDepth, 
                                 DataGlossaryNode node, 
                                 DataGlossarySearchConfig searchConfig)
        {
            bool visited = output.Contains(node.Vertex);
            // Stops when the node was already reached by a path at least as short in absolute
            // steps, or when it lies beyond maxDepth. A shorter later path overwrites the depth
            // and expands the node again. For example, edges 1->2 and 2->3 searched from 2 with
            // maxDepth 1 give [2, 1, 3] with depths 0, -1 and 1; an added edge 3->4 would be cut
            // off at depth 2.
            if(visited && (depth < 0 ? depth * -1 : depth) >= (node.Depth < 0 ? node.Depth * -1 : node.Depth) || maxDepth != null && ((depth < 0 ? depth * -1 : depth) > maxDepth))
                return;

            node.Depth = depth;
            if(!visited)
                output.Add(node.Vertex);

            // Every node expands both ways here, so the walk covers the whole connected part
            // within maxDepth, and depth is forward steps minus backward steps.
            if(traverseSetting == TraverseSetting.IgnoreDirection)
            {
                foreach (var nodeRef in node.Incoming)
                {
                    ProcessNode(output, depth - 1, maxDepth, nodeRef, DataGlossarySearchConfig.INCOMING);
                }

                foreach (var nodeRef in node.Outgoing)
                {
                    ProcessNode(output, depth + 1, maxDepth, nodeRef, DataGlossarySearchConfig.OUTGOING);
                }
            } else
            {
                // The walk goes both ways from the start only. After that, ancestors keep
                // following incoming edges and descendants keep following outgoing ones, so the
                // other dependents of a dependency are never reached.
                switch (searchConfig)
                {
                    case DataGlossarySearchConfig.BOTH:
                        foreach (var nodeRef in node.Incoming)
                        {
                            ProcessNode(output, depth - 1, maxDepth, nodeRef, DataGlossarySearchConfig.INCOMING);
                        }
                        
                        foreach (var nodeRef in node.Outgoing)
                        {
                            ProcessNode(output, depth + 1, maxDepth, nodeRef, DataGlossarySearchConfig.OUTGOING);
                        }
                        break;
                    case DataGlossarySearchConfig.INCOMING:
                        foreach (var nodeRef in node.Incoming)
                        {
                            ProcessNode(output, depth - 1, maxDepth, nodeRef, DataGlossarySearchConfig.INCOMING);
                        }
                        break;
                    case DataGlossarySearchConfig.OUTGOING:
                        foreach (var nodeRef in node.Outgoing)
                        {
                            ProcessNode(output, depth + 1, maxDepth, nodeRef, DataGlossarySearchConfig.OUTGOING);
                        }
                        break;
                }
            } 
        }
        #endregion
    }
}
