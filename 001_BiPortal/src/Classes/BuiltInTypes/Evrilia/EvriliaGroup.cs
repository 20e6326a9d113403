using System.Collections.Generic;
using BiPortal.Models.Entities;

namespace BiPortal.Classes.BuiltInTypes.Evrilia;

/// <summary>
/// Evrilia group with one Portal subtype and no resource files or Azure endpoints.
/// </summary>
public class EvriliaGroup: IBuiltInAssetGroup
{
    private EvriliaSettings EvriliaSettings { get; set; }

    internal EvriliaGroup(EvriliaSettings evriliaSettings)
    {
        EvriliaSettings = evriliaSettings;
    }

    public string Type => @"Evrilia";

    public List<BuiltInResourceFile> ResourceFiles => new List<BuiltInResourceFile>();

    public List<AzureEndPoint> AzureEndpoints => new List<AzureEndPoint>();

    /// <summary>
    /// Each read builds a new list and a new EvriliaPortal over the same settings.
    /// </summary>
    public List<IBuiltInAssetType> SubTypes => new List<IBuiltInAssetType>{ new EvriliaPortal(EvriliaSettings) };
}
