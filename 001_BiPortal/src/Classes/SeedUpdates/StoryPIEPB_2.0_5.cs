/*
 * Adds an X-Requested-By header with the value ThoughtSpot to the stored HTTP call that gets a
 * ThoughtSpot user token, if that call exists and does not already have the header.
 */
using BiPortal.Models;
using BiPortal.Models.Entities;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;

namespace BiPortal.Classes.SeedUpdates
{
    public class PIEPB500 : ISeedUpdate
    {
        public string StoryId => "PIEPB500";

        public void Run(BiPortalDbContext ctx)
        {
            HttpCall tsHttpCall = ctx.HttpCalls.FirstOrDefault(x => x.Name == "Get ThoughtSpot User Token");
            if (tsHttpCall == null) return;

            // Headers are stored as a JSON list of key/value pairs and are written back in the
            // same form.
            List<Utils.KeyValue> headers = JsonConvert.DeserializeObject<List<Utils.KeyValue>>(tsHttpCall.Headers);
            // The key is compared in lower case, so an existing header in any casing stops the
            // update.
            Utils.KeyValue xReqByHeader = headers.FirstOrDefault(x=> x.Key.ToLowerInvariant() == "x-requested-by");
            if (xReqByHeader != null) return;

            headers.Add(new Utils.KeyValue { Key = "X-Requested-By", Value = "ThoughtSpot" });
            tsHttpCall.Headers = JsonConvert.SerializeObject(headers);
            ctx.SaveChanges();
        }
    }
}
