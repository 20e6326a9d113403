/*
 * Holds three glossary seed updates, each of which does nothing on a control node. PIEBP681 moves
 * entities from the Glossary and GlossaryTerm source systems to the Internal one. It first records
 * each entity's association type and keeps its source item id as the associated object id, then
 * clears the source links on the entity and its custom attributes, then deletes the two source
 * systems. PIEBP681C flags the navigation term set as the glossary, and PIEBP681B publishes term
 * entities that are still unpublished.
 */
using BiPortal.Classes.DataGlossary;
using BiPortal.Classes.Utils;
using BiPortal.Classes.SeedData;
using BiPortal.Classes.SeedUpdates;
using BiPortal.Models;
using BiPortal.Models.Entities;
using System.Data.Entity;
using System.Linq;
using BiPortal.Models.Enums;

namespace BiPortal.Classes.SeedUpdates
{
    public class PIEBP681 : ISeedUpdate
    {
        public string StoryId => "PIEBP681";
        public void Run(BiPortalDbContext dbContext)
        {
            if (NodeConfiguration.IsControl) return;

            SourceSystem glossarySs = dbContext.SourceSystems.FirstOrDefault(ss => ss.Type == "Glossary");
            SourceSystem glossaryTermSs = dbContext.SourceSystems.FirstOrDefault(ss => ss.Type == "GlossaryTerm");

            // With neither source system present there is nothing to move.
            if (glossarySs == null && glossaryTermSs == null) return;

            SourceSystem internalSs = dbContext.SourceSystems.FirstOrDefault(x => x.Type == ConnectorTypes.Internal.ToString());

            // The ids are held as nullable values because either source system may be missing.
            var glossaryId = glossarySs?.Id;
            var glossaryTermId = glossaryTermSs?.Id;

            // Custom attributes are loaded with the entities because the second pass rewrites
            // their source links too.
            var entities = dbContext.Entity.Where(ent => ent.SourceSystemId == glossaryId || ent.SourceSystemId == glossaryTermId)
                                .Include(x => x.CustomAttributes).ToList();

            foreach (Entity entity in entities)
            {
                // The source item id is copied into AssociatedObjectId before the second pass
                // blanks it, so the link to the original item is kept, and an AssociatedObjectId
                // that is already set is not overwritten.
                if (string.IsNullOrEmpty(entity.AssociatedObjectId))
                {
                    if(!string.IsNullOrEmpty(entity.SourceItemId))
                    {
                        entity.AssociatedObjectId = entity.SourceItemId;
                    }
                }

                // set type of association
                if (entity.SourceSystemId == glossaryId)
                    entity.AssociationType = EntityAssociationType.Asset;
                else if (entity.SourceSystemId == glossaryTermId)
                    entity.AssociationType = EntityAssociationType.Term;
            }

            // This save stores the association data before the source links are rewritten below.
            dbContext.SaveChanges();

            // Repoint excanged entity to Internal
            foreach (Entity entity in entities)
            {
                entity.SourceItemId = string.Empty;
                // After this pass, each moved entity and each of its custom attributes points at
                // the Internal source system and has an empty source item id.
                entity.SourceSystemId = internalSs.Id;

                foreach (var attr in entity.CustomAttributes)
                {
                    attr.SourceItemId = string.Empty;
                    attr.SourceSystemId = internalSs.Id;
                }
            }

            dbContext.SaveChanges();

            // Remove Glossary and GlossaryTerm SourceSystem
            if (glossarySs != null)
                dbContext.SourceSystems.Remove(glossarySs);
            if (glossaryTermSs != null)
                dbContext.SourceSystems.Remove(glossaryTermSs);
            // The source systems are deleted only after the repointing has been saved, so no moved
            // entity still refers to them.
            dbContext.SaveChanges();
        }
    }


    public class PIEBP681C : ISeedUpdate
    {
        public string StoryId => "PIEBP681C";

        public void Run(BiPortalDbContext dbContext)
        {
            if (NodeConfiguration.IsControl) return;

            // SingleOrDefault expects at most one navigation term set, and when there is none,
            // nothing is flagged.
            TermSet glossary = dbContext.TermSets.SingleOrDefault(x => x.IsNavigation == true);
            if (glossary != null)
                glossary.IsGlossary = true;

            dbContext.SaveChanges();
        }
    }

    public class PIEBP681B : ISeedUpdate
    {
        public string StoryId => "PIEBP681B";

        public void Run(BiPortalDbContext dbContext)
        {
            if (NodeConfiguration.IsControl) return;

            // Picks entities whose association type is Term, as assigned by PIEBP681 above, and
            // that are still unpublished.
            var entities = dbContext.Entity.Where(x => x.AssociationType == EntityAssociationType.Term && x.IsPublished == false);
            foreach (var entity in entities)
                entity.IsPublished = true;

            dbContext.SaveChanges();
        }
    }
}
