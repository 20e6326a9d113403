namespace BiPortal.Classes.Connectors.ThoughtSpot
{
    /// <summary>
    /// Holds the ID and display name of one pinboard.
    /// </summary>
    public class Pinboard
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }
}
