namespace BiPortal.Classes.SchemaAware;

/// <summary>
/// When implemented in a DbContext, indicates to which schema in the connection string is being connected to.
/// </summary>
public interface IDbSchemaAwareContext
{
    /// <summary>
    /// the desired schema value
    /// </summary>
    string Schema { get; }
}
