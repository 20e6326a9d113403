namespace BiPortal.Classes.Connectors.PbiServer
{
    /// <summary>
    /// The report server behind Power BI Report Server takes the same data source extensions and
    /// connection strings as SSRS, so the SSRS rules apply unchanged.
    /// </summary>
    internal class PbisDataSources : Ssrs.SsrsDataSources
    {
    }
}
