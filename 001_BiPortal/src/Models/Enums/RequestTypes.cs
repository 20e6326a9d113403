/*
 * Request lifecycle states; NotStarted is the default zero value.
 */
namespace BiPortal.Models.Enums;

public enum RequestTypes
{
    NotStarted, InProgress, AwaitingFeedback, Completed, Cancelled
}
