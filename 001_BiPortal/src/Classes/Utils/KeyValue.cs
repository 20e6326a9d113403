/*
 * Plain mutable pair of a string Key and a string Value, with no behavior.
 */
namespace BiPortal.Classes.Utils
{
    public class KeyValue
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }
}
