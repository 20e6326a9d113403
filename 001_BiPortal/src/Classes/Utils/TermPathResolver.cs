/*
 * Builds a slash-separated path for a term by walking its ParentId chain up to the root. The
 * configuration methods return new instances that carry the context, the term ID and the disposal
 * flag. ResolveAsync creates and disposes its own context when none was supplied. On Control
 * nodes, the root term's SourceSystemId becomes the first path segment.
 */
using BiPortal.Models;
using BiPortal.Models.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace BiPortal.Classes.Utils
{
    public class TermPathResolver
    {
        private TermPathResolver(BiPortalDbContext dbContext, int? termId, bool disposeContext)
        {
            this.dbContext = dbContext;
            this.termId = termId;
            this.disposeContext = disposeContext;
        }

        public TermPathResolver() : this(null, null, false)
        {
        }

        /// <summary>
        /// Each With method copies the other two settings, so the calls can be chained in any
        /// order.
        /// </summary>
        public TermPathResolver WithDbContext(BiPortalDbContext context) => new TermPathResolver(context, termId, disposeContext);
        public TermPathResolver WithTermId(int id) => new TermPathResolver(dbContext, id, disposeContext);
        /// <summary>
        /// Marks a supplied context to be disposed at the end of ResolveAsync.
        /// </summary>
        public TermPathResolver DisposeContext() => new TermPathResolver(dbContext, termId, disposeContext: true);

        private BiPortalDbContext dbContext;
        private int? termId;
        private bool disposeContext;

        public async Task<string> ResolveAsync()
        {
            // A context created here is always disposed at the end, whatever the flag held before.
            if (dbContext == null)
            {
                dbContext = new BiPortalDbContext();
                disposeContext = true;
            }

            var paths = new List<string>();
            
            // WithTermId must have been called, and every ID in the chain must exist, or FindAsync
            // yields null and DisplayName throws. The chain must end at a term that has no parent.
            int? currentTermId = termId;
            Term relatedTerm;

            do
            {
                relatedTerm = await dbContext.Terms.FindAsync(currentTermId);
                paths.Add(relatedTerm.DisplayName);

                currentTermId = relatedTerm.ParentId;
            }
            while (currentTermId.HasValue);

            // Factor SourceSystemId into the Term Tree path for Control nodes
            if (NodeConfiguration.IsControl)
            {
                // After the loop, relatedTerm is the root, so its SourceSystemId is added last and
                // comes first after reversing.
                paths.Add(relatedTerm.SourceSystemId.ToString());
            }

            paths.Reverse();
            if (disposeContext) dbContext.Dispose();

            // Example: term "Sales Q1" under root "Finance", on a Control node with SourceSystemId
            // 3, collects ["Sales Q1","Finance","3"]. Reversing gives "3/Finance/SalesQ1". Only
            // spaces are removed.
            return String.Join("/", paths.Select(p => p.Replace(" ", "")));
        }
    }
}
