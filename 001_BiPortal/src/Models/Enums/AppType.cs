/*
 * Which catalogue an app covers; None is the default zero value.
 */
namespace BiPortal.Models.Enums;

public enum AppType
{
    None, BiCatalogue, DataCatalogue, Both
}
