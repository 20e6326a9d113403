namespace BiPortal.Interfaces.DataGlossary;

/// <summary>
/// interface for asset and entity custom attributes
/// </summary>
public interface ICustomAttribute
{
    /// <summary>
    /// Attribute type id plus its raw string value.
    /// </summary>
    int CustomAttributeTypeId { get; set; }
    string Value { get; set; }
}
