/*
 * Two kinds of Pbi connector area: a workspace or an app.
 */
namespace BiPortal.Classes.Connectors.Pbi;

internal enum AreaType
{
    Workspace,
    App
}
