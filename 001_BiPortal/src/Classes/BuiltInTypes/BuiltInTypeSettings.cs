using System;
using System.Collections.Generic;

namespace BiPortal.Classes.BuiltInTypes
{
    /// <summary>
    /// A group of built-in asset types sharing one id suffix, such as "Pbi". It lists the startup
    /// resource files and the CORS endpoints.
    /// </summary>
    public interface IBuiltInAssetGroup
    {
        // Type is the id suffix, for example "Pbi"
        String Type { get; }

        // Sub Types are the list of Asset Type that fall under this type
        List<IBuiltInAssetType> SubTypes { get; }

        // list of files that will require a response in the app startup class
        List<BuiltInResourceFile> ResourceFiles { get; }

        // list of Azure end points that require CORS access permissions
        List<Models.Entities.AzureEndPoint> AzureEndpoints { get; }
    }

    /// <summary>
    /// One embeddable subtype within a group. It pairs exactly one library with a flag for opening
    /// content in a new tab.
    /// </summary>
    public interface IBuiltInAssetType
    {
        // The sub type of the built in type (non-customisable)
        String SubType { get; }

        // Models the asset library that needs to be injected to the Asset Type (kept 1 to 1 to avoid No to Many conditions)
        BuiltInAssetLibrary AssetLibrary { get; }

        // Models whether the Asset type supports opening of its content in a new tab
        bool EnableOpenLink { get; }
    }
}
