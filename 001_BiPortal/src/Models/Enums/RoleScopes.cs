/*
 * Role scope areas, each with a Description matching its own name.
 */
using System.ComponentModel;

namespace BiPortal.Models.Enums;

public enum RoleScopes
{
    [Description("Admin")]
    Admin, 
    [Description("BiCatalogue")]
    BiCatalogue, 
    [Description("DataCatalogue")]
    DataCatalogue
}
