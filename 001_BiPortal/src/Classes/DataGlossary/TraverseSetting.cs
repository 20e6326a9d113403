namespace BiPortal.Classes.DataGlossary;

/// <summary>
/// Signals whether to traverse to the incoming or outgoing nodes of an entity graph
/// </summary>
public enum TraverseSetting
{
    /// <summary>
    /// Uses the direction from the starting node's perspective
    /// </summary>
    MaintainDirection = 0,
    /// <summary>
    /// Ignores the direction
    /// </summary>
    IgnoreDirection = 1
}
