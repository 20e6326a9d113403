/*
 * Webpack asset kinds: JavaScript or CSS, with Js as the default.
 */
namespace BiPortal.Classes.Utils;

public enum WebPackAssetType
{
    Js, Css
}
