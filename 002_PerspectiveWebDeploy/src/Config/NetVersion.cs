namespace Perspective.WebDeploy.Config
{
    public enum NetVersion
    {
        /// <summary>
        /// None takes neither parameter branch in SyncToSite and syncs the package like Classic.
        /// </summary>
        None = 0,
        Classic,
        Core
    }
}
