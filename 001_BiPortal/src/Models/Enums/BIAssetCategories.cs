namespace BiPortal.Models.Enums;

/// <summary>
/// Category of the <see cref="Entities.BIAssetType"/>
/// </summary>
public enum BIAssetCategories
{
    /// <summary>
    /// Asset types related to report usage
    /// </summary>
    Report,
    /// <summary>
    /// Asset types related to protecting databases
    /// </summary>
    DataSource
}
