/*
 * On nodes not configured as Control, moves term data out of JSON text columns into relational
 * rows. Each asset's serialized tagged term sets are replaced by linked Term entities, then every
 * term's serialized audience Guid list is expanded into TermAudience rows. Each step saves once at
 * its end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BiPortal.Classes.Search;
using BiPortal.Classes.Utils;
using BiPortal.Models;
using BiPortal.Models.DTOs;
using BiPortal.Models.Entities;
using Newtonsoft.Json;

namespace BiPortal.Classes.SeedUpdates
{
    class PIEBP351 : ISeedUpdate
    {
        public string StoryId => "PIEBP351";

        public PIEBP351()
        {
        }

        public void Run(BiPortalDbContext dbContext)
        {
            if (Utils.NodeConfiguration.GetNodeConfiguration() == "Control")
            {
                return;
            }

            UpdateAssetTerm(dbContext);
            UpdateTermAudience(dbContext);
        }

        private void UpdateAssetTerm(BiPortalDbContext db)
        {
            // Assets with null or empty Terms are skipped; clearing Terms after conversion means a
            // later run skips converted assets too.
            var assetsWithTermType = db.BIAssets.Where(x => !string.IsNullOrEmpty(x.Terms)).ToList();
            foreach (var asset in assetsWithTermType)
            {
                List<TaggedTermSet> model = JsonConvert.DeserializeObject<List<TaggedTermSet>>(asset.Terms);
                // Term ids from all term sets are flattened into one sequence, and ids matching no
                // Term row are dropped by the query below.
                var termIds = model.SelectMany(x => x.Terms);

                var terms = db.Terms.Where(term => termIds.Contains(term.Id)).ToList();
                asset.BIAssetTerms = terms;
                asset.Terms = string.Empty;


            }

            db.SaveChanges();
        }

        private void UpdateTermAudience(BiPortalDbContext db)
        {
            var terms = db.Terms;

            foreach (var term in terms)
            {
                if (term.Audiences != null)
                {
                    // Each Guid in the list becomes one TermAudience row for this term with
                    // SourceSystemId 1; for example, a list of three Guids adds three rows.
                    var uaList = JsonConvert.DeserializeObject<List<Guid>>(term.Audiences);
                    var termAudience = uaList.Select(x => new TermAudience
                    {
                        TermId = term.Id,
                        Audiences = x,

                        SourceSystemId = 1
                    }).ToList();

                    db.TermAudiences.AddRange(termAudience);
                }
            }

            db.SaveChanges();
        }

    }
}
