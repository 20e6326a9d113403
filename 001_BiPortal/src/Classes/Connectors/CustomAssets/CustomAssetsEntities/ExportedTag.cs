/*
 * A portal tag copied into ExportedTags; ExportedTagId holds the portal tag's Id.
 */
namespace BiPortal.Classes.Connectors.CustomAssets.CustomAssetsEntities
{
    public class ExportedTag
    {
        public int Id { get; set; }
        public int ExportedTagId { get; set; }
        public string ExportedTagName { get; set; }
    }
}
