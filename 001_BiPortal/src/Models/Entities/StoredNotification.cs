/*
 * Holds one notification for a user Guid: its creation time, title, body, link and read state.
 */
using System;

namespace BiPortal.Models.Entities
{
    public class StoredNotification
    {
        public int Id { get; set; }
        public Guid UserId { get; set; }
        public DateTimeOffset Created { get; set; }
        public string Title { get; set; }
        public string Body { get; set; }
        public string Link { get; set; }
        public bool IsRead { get; set; }
    }
}
