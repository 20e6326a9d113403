// Stands in for Serilog.Settings.AppSettings: ReadFrom.AppSettings() reads the "serilog:" keys of
// appSettings (minimum-level, using:<name> = assembly, write-to:<Sink>.<argument> = value), with
// %VARIABLE% references in values expanded.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;

namespace Serilog
{
    public static class AppSettingsLoggerConfigurationExtensions
    {
        /// <summary>
        /// Takes no arguments and always reads the serilog: keys of the app's own config; Serilog's
        /// AppSettings also accepts a setting prefix and a file path.
        /// </summary>
        public static LoggerConfiguration AppSettings(this LoggerSettingsConfiguration settingConfiguration)
        {
            return settingConfiguration.Settings(new AppSettingsSettings());
        }

        private class AppSettingsSettings : ILoggerSettings
        {
            private const string Prefix = "serilog:";

            public void Configure(LoggerConfiguration loggerConfiguration)
            {
                var settings = ConfigurationManager.AppSettings;
                var pairs = settings.AllKeys.Where(k => k.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
                    .ToDictionary(k => k.Substring(Prefix.Length), k => Environment.ExpandEnvironmentVariables(settings[k]));

                if (pairs.TryGetValue("minimum-level", out var level))
                    loggerConfiguration.MinimumLevel.Is((LogEventLevel)Enum.Parse(typeof(LogEventLevel), level, true));

                var assemblies = new List<Assembly> { typeof(ILogger).Assembly };
                assemblies.AddRange(pairs.Where(p => p.Key.StartsWith("using:")).Select(p => Assembly.Load(p.Value)));
                var sinkMethods = assemblies.SelectMany(a => a.GetExportedTypes())
                    .SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.Static))
                    .Where(m => m.GetParameters().FirstOrDefault()?.ParameterType == typeof(LoggerSinkConfiguration)).ToList();

                var directives = pairs.Where(p => p.Key.StartsWith("write-to:")).Select(p => p.Key.Substring("write-to:".Length))
                    .GroupBy(k => k.Split('.')[0]);
                foreach (var sink in directives)
                {
                    var args = sink.Where(k => k.Contains('.'))
                        .ToDictionary(k => k.Substring(k.IndexOf('.') + 1), k => pairs["write-to:" + k], StringComparer.OrdinalIgnoreCase);
                    // The overload that takes every given argument and has defaults for the rest;
                    // the one with fewest parameters wins.
                    var method = sinkMethods.Where(m => m.Name == sink.Key)
                        .Where(m => m.GetParameters().Skip(1).All(p => args.ContainsKey(p.Name) || p.IsOptional)
                            && args.Keys.All(a => m.GetParameters().Any(p => string.Equals(p.Name, a, StringComparison.OrdinalIgnoreCase))))
                        .OrderBy(m => m.GetParameters().Length).FirstOrDefault()
                        ?? throw new InvalidOperationException($"No sink method {sink.Key} takes the arguments {string.Join(", ", args.Keys)}.");
                    var values = method.GetParameters().Select((p, i) => i == 0 ? loggerConfiguration.WriteTo
                        : args.TryGetValue(p.Name, out var v) ? Convert(v, p.ParameterType) : p.DefaultValue).ToArray();
                    method.Invoke(null, values);
                }
            }

            /// <summary>
            /// Handles enums, TimeSpan and what ChangeType converts; Serilog's reader also accepts
            /// type names and static member references such as a console theme.
            /// </summary>
            private static object Convert(string value, Type type)
            {
                type = Nullable.GetUnderlyingType(type) ?? type;
                if (type.IsEnum) return Enum.Parse(type, value, true);
                if (type == typeof(TimeSpan)) return TimeSpan.Parse(value, CultureInfo.InvariantCulture);
                return System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
            }
        }
    }
}
