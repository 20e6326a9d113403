/*
 * One logged error: area, action, time, an optional user and item id, and the message.
 */
using System;

namespace BiPortal.Models.DTOs
{
    public class ErrorLog
    {
        public string Area { get; set; }
        public string Action { get; set; }
        public DateTimeOffset LogTime { get; set; }
        public Guid? User { get; set; }
        public string Message { get; set; }
        public int? ItemId { get; set; }
    }
}
