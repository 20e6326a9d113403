/*
 * Notification delivery channels; InAppAndEmail means both, and None is the default.
 */
namespace BiPortal.Classes.Notifications.Helpers;

public enum NotificationChannel
{
    None,
    Email,
    InApp,
    InAppAndEmail
}
