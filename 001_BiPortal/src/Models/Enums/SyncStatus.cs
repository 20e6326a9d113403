namespace BiPortal.Models.Enums;

/// <summary>
/// Represents the various states a connector's sync job can assume
/// </summary>
public enum SyncStatus
{
    /// <summary>
    /// Idle is not the default; InProgress is 0.
    /// </summary>
    InProgress, Error, Idle, Pending, Success, None
}
