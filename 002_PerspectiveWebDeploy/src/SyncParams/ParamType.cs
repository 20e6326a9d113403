namespace Perspective.WebDeploy.SyncParams
{
    /// <summary>
    /// Marks a working parameter as a Web Deploy sync parameter or an appsettings.json value;
    /// neither path applies None.
    /// </summary>
    public enum ParamType
    {
        None = 0,
        SyncParam,
        NetCoreParam
    }
}
