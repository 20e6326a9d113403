/*
 * Webpack build kinds: main, mini and vendor; Main is the default.
 */
namespace BiPortal.Classes.Utils;

public enum WebPackBuildType
{
    Main, Mini, Vendor
}
