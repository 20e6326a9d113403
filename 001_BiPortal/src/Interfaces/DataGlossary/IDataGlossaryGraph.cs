using BiPortal.Models.DTOs;
using System.Collections.Generic;

namespace BiPortal.Interfaces.DataGlossary;

/// <summary>
/// Glossary graph built from directed edges and searched breadth-first.
/// </summary>
interface IDataGlossaryGraph
{

    /// <summary>
    /// Edges go from source to target; the direction matters for incoming and outgoing searches.
    /// </summary>
    void AddEdge(int source, int target);

    /// <summary>
    /// process the node traverse and return all the connected nodes
    /// </summary>
    /// <param name="startVertex">starting node for bfs search</param>
    /// <returns>all nodes visited</returns>
    IEnumerable<int> ProcessNodeSearch(int startVertex, int? maxDepth = null);

    /// <summary>
    /// Using an already created graph
    /// </summary>
    /// <param name="entitySource"></param>
    /// <param name="startingNode"></param>
    /// <returns></returns>
    IEnumerable<EntityGraphDto> ProcessNodeSearch(IEnumerable<EntityGraphDto> entitySource, EntityGraphDto startingNode, int? maxDepth = null);

}
