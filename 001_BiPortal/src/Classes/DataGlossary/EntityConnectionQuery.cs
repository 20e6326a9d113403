/*
 * Builds the connection graph around one published entity. It loads every published entity with
 * its source and target ids, turns these into directed edges and asks a graph object for the
 * entities reachable from the requested one. Each returned entity keeps only the source and target
 * ids that are themselves in the returned set.
 */
using BiPortal.Interfaces.DataGlossary;
using BiPortal.Models;
using BiPortal.Models.DTOs;
using BiPortal.Models.Extensions;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;

namespace BiPortal.Classes.DataGlossary
{
    public class EntityConnectionQuery
    {
        public static async Task<IEnumerable<EntityGraphDto>> GetEntityWithConnectionsAsync(
            BiPortalDbContext dbContext, int id, int? maxDepth = null, bool ignoreDirection = false)
        {

            var result = await dbContext.Entity.WhereIsPublished()
                           .Include(x => x.Sources)
                           .Include(x => x.Targets)
                           .Include(x => x.BIAssetType)
                           .Select(x => new EntityGraphDto()
                           {
                               EntityName = x.Name,
                               EntityId = x.Id,
                               TypeId = x.EntityTypeId,
                               TypeName = x.BIAssetType.Type,
                               TypeColor = x.BIAssetType.IconColor,
                               TypeIcon = x.BIAssetType.Icon,
                               Sources = x.Sources.Select(y => y.Id).ToList(),
                               Targets = x.Targets.Select(y => y.Id).ToList()
                           }).OrderBy(y => y.EntityName).ToListAsync();

            var links = new List<EntityLinks>();


            // Each relation is read from both ends: target lists give entity-to-target edges and
            // source lists give source-to-entity edges, so a pair stored on both sides adds the
            // same edge twice.
            foreach (var entity in result)
            {
                foreach (var target in entity.Targets)
                {
                    links.Add(new EntityLinks() { Source = entity.EntityId, Target = target });
                }

                foreach (var source in entity.Sources)
                {
                    links.Add(new EntityLinks() { Source = source, Target = entity.EntityId });
                }
            }

            // Edges keep their direction unless ignoreDirection is set.
            IDataGlossaryGraph graph = new DataGlossaryGraph(ignoreDirection ? TraverseSetting.IgnoreDirection : TraverseSetting.MaintainDirection);
            foreach (var link in links)
            {
                graph.AddEdge(link.Source, link.Target);
            }


            // First throws InvalidOperationException when id is not among the published entities
            // loaded above.
            var linkedEntities = graph.ProcessNodeSearch(result, result.First(entity => entity.EntityId == id), maxDepth);

            // Select is lazy, so Sources and Targets are reassigned to deferred filters each time
            // the returned sequence is enumerated. Those filters drop ids outside the linked set.
            var filteredResult = linkedEntities.Select(x =>
            {
                x.Sources = x.Sources.Where(y => linkedEntities.Any(ent => ent.EntityId == y));
                x.Targets = x.Targets.Where(y => linkedEntities.Any(ent => ent.EntityId == y));
                return x;
            });

            return filteredResult;
        }

    }
}
