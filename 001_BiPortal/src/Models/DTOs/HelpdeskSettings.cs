/*
 * Holds a helpdesk Mode string and a list of external recipient strings.
 */
using System.Collections.Generic;

namespace BiPortal.Models.DTOs
{
    public class HelpdeskSettings
    {
        public string Mode { get; set; }
        public List<string> ExternalRecipients { get; set; }
    }
}
