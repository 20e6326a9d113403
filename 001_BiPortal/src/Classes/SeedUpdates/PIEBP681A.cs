using System;
using System.Linq;
using System.Data.Entity;
using BiPortal.Classes.DataGlossary;
using BiPortal.Models;
using BiPortal.Models.Entities;
using BiPortal.Models.Enums;

namespace BiPortal.Classes.SeedUpdates
{
    // When upgrading a old version
    // if previous connector is glossary api : 
    //      a. convert entities & terms from glossary api to internal
    //      b. update glossary api connector ref to Api connector
    public class PIEBP681A : ISeedUpdate
    {
        public string StoryId => "PIEBP681A";

        public void Run(BiPortalDbContext dbContext)
        {
            // Control nodes keep their connectors, so nothing is moved there.
            if (Utils.NodeConfiguration.IsControl) return;

            var glossaryApiSs = dbContext.SourceSystems.FirstOrDefault(ss => ss.Type == "GlossaryApi");
            if (glossaryApiSs == null) return; // api connector is already in use

            // step 1: update glossary api sourceitemid to associatedobjectid

            var internalSs = dbContext.SourceSystems.FirstOrDefault(x => x.Type == ConnectorTypes.Internal.ToString());

            // CustomAttributes are included so the attributes can be moved with their entity in
            // step 2.
            var entitiesFromGlossaryApi = dbContext.Entity.Where(ent => ent.SourceSystemId == glossaryApiSs.Id)
                    .Include(x => x.CustomAttributes).ToList();
            foreach (var entity in entitiesFromGlossaryApi)
            {
                // An AssociatedObjectId that is already set is kept; only empty ones take the old
                // SourceItemId.
                if (string.IsNullOrEmpty(entity.AssociatedObjectId) && !string.IsNullOrEmpty(entity.SourceItemId))
                {
                    entity.AssociatedObjectId = entity.SourceItemId;
                }

                entity.AssociationType = EntityAssociationType.Api;
            }

            // The association is saved before SourceItemId is cleared in step 2, so a failure in
            // step 2 still leaves the old id stored.
            dbContext.SaveChanges();

            // step 2: move entities from api connector to internal connector

            foreach (var entity in entitiesFromGlossaryApi)
            {
                entity.SourceItemId = string.Empty;
                // If there is no internal source system, internalSs is null and this line throws
                // after step 1 has been saved.
                entity.SourceSystemId = internalSs.Id;
                foreach (var attribute in entity.CustomAttributes)
                {
                    attribute.SourceItemId = string.Empty;
                    attribute.SourceSystemId = internalSs.Id;
                }
            }

            dbContext.SaveChanges();

            // step 3: remove glossary api connector

            dbContext.SourceSystems.Remove(glossaryApiSs);
            // The connector is only removed after its entities have been moved, so no entity still
            // points at it when it goes.
            dbContext.SaveChanges();

            // step 4: link the demo entity to its term in the demo term set

            var demoTermSet = dbContext.TermSets.Include(x => x.Terms)
                    .FirstOrDefault(x => x.DisplayName == "Data Catalogue Demo");
            if (demoTermSet != null)
            {
                var demoTerm = demoTermSet.Terms.FirstOrDefault(x => x.DisplayName == "Sales Performance");
                if (demoTerm != null)
                {
                    // The entity is matched by name alone, so the first entity named Sales
                    // Performance is the one changed.
                    var demoEntity = dbContext.Entity.FirstOrDefault(x => x.Name == "Sales Performance");
                    if (demoEntity != null)
                    {
                        demoEntity.AssociatedObjectId = demoTerm.Id.ToString();
                        demoEntity.AssociationType = EntityAssociationType.Term;
                        demoEntity.SourceItemId = string.Empty;
                        demoEntity.SourceSystemId = internalSs.Id;
                    }
                }
            }

            dbContext.SaveChanges();
        }
    }
}
