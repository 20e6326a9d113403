namespace BiPortal.Classes.Connectors
{
    using System;

    /// <summary>
    /// Minimum connector versions required for BiPortal features.
    /// </summary>
    public static class ConnectorFeatureVersions
    {
        /// <summary>
        /// Standardized stale-record handling.
        /// </summary>
        internal static Version SupportsStaleRecordHandling { get; } = new Version("4.9");
    }
}
