namespace BiPortal.Classes.DataGlossary;

/// <summary>
/// The type of object entity that is being associated to an area in the <see cref="Models.Entities.DataGlossaryArea"/>
/// </summary>
public enum EntityAssociationType
{
    /// <summary>
    /// <see cref="Models.Entities.AssetApi"/>
    /// </summary>
    Api = 0,
    /// <summary>
    /// <see cref="Models.Entities.Asset"/>
    /// </summary>
    Asset = 1,
    /// <summary>
    /// <see cref="Models.Entities.DataGlossaryTerm"/>
    /// </summary>
    Term = 2
}
