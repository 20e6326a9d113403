/*
 * Collapses a doubled slash before "callosum" in every stored HTTP call URL, then saves once.
 */
using System.Linq;
using BiPortal.Models;

namespace BiPortal.Classes.SeedUpdates
{
    public class LP892: ISeedUpdate
    {
        public string StoryId
        {
            get { return "LP892"; }
        }

        public void Run(BiPortalDbContext ctx)
        {
            var httpCalls = ctx.HttpCalls.ToList();
            foreach (var httpCall in httpCalls)
            {
                // Replace changes every occurrence, so "host//callosum/x" becomes
                // "host/callosum/x"; URLs without the pattern are unchanged.
                httpCall.Url = httpCall.Url.Replace("//callosum", "/callosum");
            }
            ctx.SaveChanges();
        }
    }
}
