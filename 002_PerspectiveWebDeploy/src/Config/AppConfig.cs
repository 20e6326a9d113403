/*
 * Reads appSettings from the application configuration once, in static initializers, and exposes
 * the values as read-only properties. The three enum settings go through ParseEnum, so a missing
 * or misspelled value throws the first time the class is used, wrapped in a
 * TypeInitializationException.
 */
using System.Configuration;
using System.Diagnostics;

namespace Perspective.WebDeploy.Config
{
    internal class AppConfig
    {
        internal static string Title { get; } = ConfigurationManager.AppSettings["Title"];
        internal static string Welcome { get; } = ConfigurationManager.AppSettings["Welcome"];
        internal static NetVersion NetVersion { get; } = Classes.Extensions.ParseEnum<NetVersion>(ConfigurationManager.AppSettings["NetVersion"]);
        internal static TraceLevel Verbosity { get; } = Classes.Extensions.ParseEnum<TraceLevel>(ConfigurationManager.AppSettings["Verbosity"]);
        internal static DeploymentTarget DeploymentTarget { get; } = Classes.Extensions.ParseEnum<DeploymentTarget>(ConfigurationManager.AppSettings["DeploymentTarget"]);
    }
}
