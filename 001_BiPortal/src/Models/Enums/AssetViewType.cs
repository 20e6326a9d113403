namespace BiPortal.Models.Enums
{
    /// <summary>
    /// Dashboard View Options
    /// </summary>
    public enum AssetViewType
    {
        /// <summary>
        /// Sort and view options for asset dashboards.
        /// </summary>
        Alphabetical, WhatsNew, WhatsHot
    }
}
