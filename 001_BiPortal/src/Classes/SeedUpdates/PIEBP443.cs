/*
 * Moves the JSON term lists stored on tickets and threads into their relational term collections,
 * handling both the same way. For each row with non-empty Terms, the serialized tagged term sets
 * are flattened to term ids, the matching Term entities are assigned to TicketTerms or
 * ThreadTerms, and the text column is cleared. Tickets are saved before threads are processed.
 */
using System.Collections.Generic;
using System.Linq;
using BiPortal.Models;
using BiPortal.Models.DTOs;
using Newtonsoft.Json;

namespace BiPortal.Classes.SeedUpdates
{
    class PIEBP443 : ISeedUpdate
    {
        public string StoryId => "PIEBP443";

        public PIEBP443()
        {
        }

        public void Run(BiPortalDbContext dbContext)
        {
            UpdateTicketTerm(dbContext);
            UpdateThreadTerm(dbContext);
        }

        private void UpdateTicketTerm(BiPortalDbContext db)
        {
            // Null and empty Terms values are excluded before deserialization.
            var ticketsWithTermType = db.Tickets.Where(x => x.Terms != null && x.Terms != string.Empty).ToList();
            foreach (var ticket in ticketsWithTermType)
            {
                var model = JsonConvert.DeserializeObject<List<TaggedTermSet>>(ticket.Terms);
                // For example, term sets holding ids {a,b} and {b,c} flatten to a,b,b,c; the
                // Contains query then loads a, b and c once each, and ids with no Term row are
                // dropped.
                var termIds = model.SelectMany(x => x.Terms);

                var terms = db.Terms.Where(term => termIds.Contains(term.Id)).ToList();
                ticket.TicketTerms = terms;
                ticket.Terms = string.Empty;
            }

            db.SaveChanges();
        }

        private void UpdateThreadTerm(BiPortalDbContext db)
        {
            // Because Terms is emptied after conversion, a later run finds no already converted
            // threads here.
            var threadsWithTermType = db.Threads.Where(x => x.Terms != null && x.Terms != string.Empty).ToList();
            foreach (var thread in threadsWithTermType)
            {
                var model = JsonConvert.DeserializeObject<List<TaggedTermSet>>(thread.Terms);
                var termIds = model.SelectMany(x => x.Terms);

                var terms = db.Terms.Where(term => termIds.Contains(term.Id)).ToList();
                thread.ThreadTerms = terms;
                thread.Terms = string.Empty;
            }

            db.SaveChanges();
        }

    }
}
