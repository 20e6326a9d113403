/*
 * Holds one discovered item's id, name, type, links and area, with ReportType starting as an empty
 * string rather than null.
 */
using System;

namespace BiPortal.Classes.Connectors.Pbi
{
    public class FormattedItem
    {
        internal string Id { get; set; }
        internal string Name { get; set; }
        internal string Type { get; set; }
        internal string Url { get; set; }
        internal string EmbedUrl { get; set; }
        internal string ReportType { get; set; } = string.Empty;
        internal AreaType AreaType { get; set; }
    }

}
