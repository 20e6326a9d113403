/*
 * A plain holder for an item's id, name, type and URL, set through internal properties.
 */
namespace BiPortal.Classes.Connectors.SapBI
{
    public class FormattedItem
    {
        internal string Id { get; set; }
        internal string Name { get; set; }
        internal string Type { get; set; }
        internal string Url { get; set; }

        internal FormattedItem()
        {
        }
    }
}
