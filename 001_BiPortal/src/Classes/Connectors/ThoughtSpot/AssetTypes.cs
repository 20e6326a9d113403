namespace BiPortal.Classes.Connectors.ThoughtSpot
{
    public class AssetTypes
    {
        internal const string ThoughtSpot = "ThoughtSpot";
        internal const string Visualization = "Visualization";
        internal const string Pinboard = "Pinboard";
        /// <summary>
        /// App Part is the type name paired with AppPart entries.
        /// </summary>
        internal const string AppPart = "App Part";
    }
}
