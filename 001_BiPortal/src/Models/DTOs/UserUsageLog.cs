/*
 * One usage record: name and type of what was used, when it was logged, the user id, and
 * optionally an asset id.
 */
using System;

namespace BiPortal.Models.DTOs
{
    public class UserUsageLog
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public DateTimeOffset Logged { get; set; }
        public Guid User { get; set; }
        public int? BiAssetId { get; set; }
    }
}
