using System.Collections.Generic;

namespace BiPortal.Classes.BuiltInTypes.Evrilia;

/// <summary>
/// Evrilia portal subtype; open link is always enabled, whatever the settings.
/// </summary>
public class EvriliaPortal : IBuiltInAssetType
{
    private EvriliaSettings EvriliaSettings { get; set; }

    internal EvriliaPortal(EvriliaSettings evriliaSettings)
    {
        EvriliaSettings = evriliaSettings;
    }

    public string SubType => @"Portal";

    /// <summary>
    /// HttpCallId is read on every access, so a change to the settings shows up in the next library
    /// built.
    /// </summary>
    public BuiltInAssetLibrary AssetLibrary =>
        new(@"evrilia-portal.es5.min.js", "2.0.0",  true, false, new List<int>(), EvriliaSettings.HttpCallId);

    public bool EnableOpenLink => true;
}
