// Stands in for WebApiThrottle: a Web API filter that counts each client's calls to actions marked
// [EnableThrottling] in the policy's windows (second, minute, hour, day, week) and answers 429 once a
// window's limit is passed. A client is told apart by the value of the request header that a
// ClientRules key names (the portal keys them by "Authorization" or "cookie"); requests without it
// count together as "anon".
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web;
using System.Web.Caching;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;

namespace WebApiThrottle
{
    [AttributeUsage(AttributeTargets.Method)]
    public class EnableThrottlingAttribute : Attribute
    {
    }

    /// <summary>A client's own limits; the portal sets none, so the policy's limits apply to every client.</summary>
    public class RateLimits
    {
    }

    public class ThrottlePolicy
    {
        internal static readonly TimeSpan[] Windows = { TimeSpan.FromSeconds(1), TimeSpan.FromMinutes(1), TimeSpan.FromHours(1), TimeSpan.FromDays(1), TimeSpan.FromDays(7) };
        internal static readonly string[] WindowNames = { "Second", "Minute", "Hour", "Day", "Week" };
        internal readonly long[] Limits;

        public ThrottlePolicy(long? perSecond = null, long? perMinute = null, long? perHour = null, long? perDay = null, long? perWeek = null)
        {
            Limits = new[] { perSecond ?? 0, perMinute ?? 0, perHour ?? 0, perDay ?? 0, perWeek ?? 0 };
        }

        public bool ClientThrottling { get; set; }
        public Dictionary<string, RateLimits> ClientRules { get; set; }
        /// <summary>When set, a rejected call still counts in the longer windows.</summary>
        public bool StackBlockedRequests { get; set; }
    }

    internal class ThrottleCounter
    {
        public DateTime Timestamp;
        public long TotalRequests;
    }

    /// <summary>Keeps the counters in the ASP.NET cache, each until its window ends.</summary>
    public class CacheRepository
    {
        internal ThrottleCounter Increment(string id, TimeSpan window)
        {
            lock (this)
            {
                var counter = HttpRuntime.Cache[id] as ThrottleCounter;
                if (counter == null || counter.Timestamp + window < DateTime.UtcNow)
                {
                    counter = new ThrottleCounter { Timestamp = DateTime.UtcNow };
                    HttpRuntime.Cache.Insert(id, counter, null, DateTime.UtcNow + window, Cache.NoSlidingExpiration);
                }
                counter.TotalRequests++;
                return counter;
            }
        }
    }

    public class ThrottlingFilter : ActionFilterAttribute
    {
        public ThrottlePolicy Policy { get; set; }
        public CacheRepository Repository { get; set; }

        public override void OnActionExecuting(HttpActionContext actionContext)
        {
            if (!actionContext.ActionDescriptor.GetCustomAttributes<EnableThrottlingAttribute>().Any())
                return;

            var limits = Policy.Limits;
            var client = "anon";
            if (Policy.ClientThrottling && Policy.ClientRules != null)
            {
                foreach (var rule in Policy.ClientRules.Keys)
                {
                    if (!actionContext.Request.Headers.TryGetValues(rule, out var values)) continue;
                    client = rule + ":" + string.Join(",", values);
                    break;
                }
            }

            // Windows are counted and checked in turn until one is over its limit. Without stacking the
            // shortest goes first, so a rejected call is not counted in the longer ones; with
            // stacking the longest goes first, so it is.
            var order = Enumerable.Range(0, limits.Length).Where(i => limits[i] > 0).ToList();
            if (Policy.StackBlockedRequests) order.Reverse();
            foreach (var i in order)
            {
                var counter = Repository.Increment("throttle-" + client + "-" + ThrottlePolicy.WindowNames[i], ThrottlePolicy.Windows[i]);
                if (counter.TotalRequests > limits[i])
                {
                    var response = actionContext.Request.CreateResponse((HttpStatusCode)429, $"API calls quota exceeded! maximum admitted {limits[i]} per {ThrottlePolicy.WindowNames[i]}.");
                    response.Headers.Add("Retry-After", ((int)Math.Ceiling((counter.Timestamp + ThrottlePolicy.Windows[i] - DateTime.UtcNow).TotalSeconds)).ToString());
                    actionContext.Response = response;
                    return;
                }
            }
        }
    }
}
