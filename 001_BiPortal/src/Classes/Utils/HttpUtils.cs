namespace BiPortal.Classes.Utils
{
    using System;
    using System.Net;

    public class HttpUtils
    {
        /// <summary>
        /// Sets the ConnectionLeaseTimeout for the ServicePoint of the Uri to 2 minutes, this seemed to resolve the deadlock issue
        /// where git request times out when there is no new data
        /// </summary>
        /// <param name="url"></param>
        internal static void SetConnectionLeaseLifetime(string url)
        {
            // Lease timeout is in milliseconds: 2 * 60 * 1000 = 120000, so pooled connections to
            // this host are recycled after two minutes.
            ServicePointManager.FindServicePoint(new Uri(url)).ConnectionLeaseTimeout = 2 * 60 * 1000;
        }
    }
}
