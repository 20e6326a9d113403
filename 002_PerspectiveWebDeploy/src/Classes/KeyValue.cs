/*
 * Holds a mutable pair of strings, a key and its value.
 */
namespace Perspective.WebDeploy.Classes
{
    internal class KeyValue
    {
        internal string Key { get; set; }
        internal string Value { get; set; }
    }
}
