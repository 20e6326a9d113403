namespace BiPortal.Classes.Connectors.ThoughtSpot
{
    /// <summary>
    /// Holds an item's ID, name, type and both links; its properties can only be set inside the
    /// assembly.
    /// </summary>
    public class FormattedItem
    {
        internal string Id { get; set; }
        internal string Name { get; set; }
        internal string Type { get; set; }
        internal string Url { get; set; }
        internal string EmbedUrl { get; set; }
    }
}
