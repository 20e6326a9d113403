namespace BiPortal.Models.DTOs.Assets
{
    /// <summary>
    /// Describes an editable field and the data related to it for the bulk edit form.
    /// </summary>
    public class AssetBulkEditValueSchemaDto
    {
        public string Label { get; set; }
        public string Type { get; set; }
        // use the `type` to cast this appropriately in the controller and serialize appropriately
        public object RelatedData { get; set; }
    }
}
