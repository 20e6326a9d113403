namespace BiPortal.Classes.Notifications.Helpers;

/// <summary>
/// Ids of the seeded AppRoles rows (Migrations.Configuration).
/// </summary>
public enum AppRole
{
    Admin = 1,
    TagManager = 7
}
