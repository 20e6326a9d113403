namespace BiPortal.Classes.DataGlossary;

/// <summary>
/// Signals what traversal graph should be considered while searching
/// </summary>
enum DataGlossarySearchConfig
{
    /// <summary>
    /// Both incoming and outgoing are considered
    /// </summary>
    BOTH,
    /// <summary>
    /// Only incoming links are considered
    /// </summary>
    INCOMING, // entities that point towards this term are followed
    /// <summary>
    /// Only outgoing links are considered
    /// </summary>
    OUTGOING  // entities that this term points to are followed
}
