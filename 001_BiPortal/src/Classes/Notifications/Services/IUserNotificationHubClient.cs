using System.Threading.Tasks;

namespace BiPortal.Classes.Notifications.Services;

/// <summary>
/// Defines Client-side methods that will be dynamically made available in the .NET backend hub
/// </summary>
public interface IUserNotificationHubClient
{
    /// <summary>
    /// online notification
    /// </summary>
    /// <param name="name">name of the notification</param>
    /// <param name="message">notification message</param>
    /// <param name="url">URL if specified, turns the notification expandable</param>
    /// <returns></returns>
    Task AddNotificationMessage(string name, string message, string url);

    /// <summary>
    /// client desktop error
    /// </summary>
    /// <param name="message"></param>
    /// <returns></returns>
    Task ShowErrorMessage(string message);
}
