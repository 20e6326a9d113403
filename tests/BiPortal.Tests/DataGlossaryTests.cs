using System.Collections.Generic;
using System.Linq;
using BiPortal.Classes.DataGlossary;
using BiPortal.Models.DTOs;
using Xunit;

namespace BiPortal.Tests
{
    public class DataGlossaryTests
    {
        // A connection search keeps each entity at its shortest distance from the start, so an
        // entity first met down a longer path is still followed within the depth limit.
        [Fact]
        public void ConnectionSearchKeepsEachEntityAtItsShortestDepth()
        {
            var graph = new DataGlossaryGraph();
            graph.AddEdge(1, 2);
            graph.AddEdge(2, 3);
            graph.AddEdge(3, 4);
            graph.AddEdge(1, 3);
            var entities = Enumerable.Range(1, 4).Select(id => new EntityGraphDto { EntityId = id }).ToList();

            var found = graph.ProcessNodeSearch(entities, entities[0], 2).ToDictionary(x => x.EntityId, x => x.Depth);

            Assert.Equal(new Dictionary<int, int> { { 1, 0 }, { 2, 1 }, { 3, 1 }, { 4, 2 } }, found);
        }
    }
}
