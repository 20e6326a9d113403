/*
 * Notification kinds, from connection tests and discussions to licence and helpdesk events.
 */
namespace BiPortal.Models.Enums;

public enum NotificationType
{
    ConnectionTest, Discussion, TicketAssigned, TicketNotes, TicketStatus, 
    LicenceExpiry, TrialLicenceExpiry, ExternalHelpdesk
}
