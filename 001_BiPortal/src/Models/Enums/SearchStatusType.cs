/*
 * Search readiness states, ending with IndexRebuilding and IndexReady.
 */
namespace BiPortal.Models.Enums;

public enum SearchStatusType
{
    FtsMissing,
    CatalogMissing,
    IndexMissing,
    IndexRebuilding,
    IndexReady
}
