// Stands in for Web Deploy's (Microsoft.Web.Deployment) package work on this machine: reading a
// package's parameters (parameters.xml), and syncing a package or a folder into a local folder with
// the parameters applied (XmlFile and TextFile entries) and trace lines raised. A sync to a remote
// computer (IIS's Web Deploy agent, Azure's MsDeploy.axd) or to an IIS application is refused:
// neither is reachable here.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace Microsoft.Web.Deployment
{
    public enum DeploymentWellKnownProvider
    {
        Package,
        DirPath,
        ContentPath,
        IisApp
    }

    public static class DeploymentManager
    {
        public static DeploymentObject CreateObject(DeploymentWellKnownProvider provider, string path, DeploymentBaseOptions baseOptions)
        {
            // baseOptions is ignored, so the source is always read as a path on this machine.
            return new DeploymentObject(provider, path);
        }
    }

    public class DeploymentObject : IDisposable
    {
        private readonly string path;
        private readonly ZipArchive package;
        private List<DeploymentSyncParameter> syncParameters;

        internal DeploymentObject(DeploymentWellKnownProvider provider, string path)
        {
            this.path = path;
            if (provider == DeploymentWellKnownProvider.Package)
            {
                package = ZipFile.OpenRead(path);
            }
            else if (provider != DeploymentWellKnownProvider.DirPath || !Directory.Exists(path))
            {
                throw new DeploymentDetailedException("ERROR_SOURCE_NOT_FOUND", $"The source {provider} '{path}' cannot be read here.");
            }
        }

        /// <summary>
        /// A package's parameters.xml, read once; a folder has none.
        /// </summary>
        public IEnumerable<DeploymentSyncParameter> SyncParameters => syncParameters ?? (syncParameters = ReadParameters());

        private List<DeploymentSyncParameter> ReadParameters()
        {
            var entry = package?.GetEntry("parameters.xml");
            if (entry == null)
            {
                return new List<DeploymentSyncParameter>();
            }
            using (var stream = entry.Open())
            {
                return XDocument.Load(stream).Root.Elements("parameter").Select(x =>
                {
                    var parameter = new DeploymentSyncParameter((string)x.Attribute("name"), (string)x.Attribute("description") ?? string.Empty,
                        (string)x.Attribute("defaultValue") ?? string.Empty, (string)x.Attribute("tags") ?? string.Empty);
                    foreach (var y in x.Elements("parameterEntry"))
                    {
                        parameter.Add(new DeploymentSyncParameterEntry((string)y.Attribute("kind"), (string)y.Attribute("scope"), (string)y.Attribute("match")));
                    }
                    return parameter;
                }).ToList();
            }
        }

        /// <summary>
        /// The package's content is the folder that archive.xml names first, stored under
        /// Content/ with the drive's colon written as "_C" (C:\site becomes Content/C_C/site).
        /// </summary>
        private IEnumerable<KeyValuePair<string, Func<Stream>>> SourceFiles()
        {
            if (package == null)
            {
                return Directory.GetFiles(path, "*", SearchOption.AllDirectories)
                    .Select(x => new KeyValuePair<string, Func<Stream>>(x.Substring(path.Length).TrimStart('/', '\\'), () => File.OpenRead(x)));
            }
            XDocument archive;
            using (var stream = package.GetEntry("archive.xml").Open())
            {
                archive = XDocument.Load(stream);
            }
            var root = (string)archive.Root.Descendants().First(x => x.Attribute("path") != null).Attribute("path");
            var prefix = "Content/" + root.Replace(":", "_C").Replace('\\', '/').TrimEnd('/') + "/";
            return package.Entries
                .Where(x => x.Name.Length > 0 && x.FullName.Replace('\\', '/').StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                .Select(x => new KeyValuePair<string, Func<Stream>>(x.FullName.Substring(prefix.Length), x.Open));
        }

        public DeploymentChangeSummary SyncTo(DeploymentWellKnownProvider provider, string path, DeploymentBaseOptions baseOptions, DeploymentSyncOptions syncOptions)
        {
            if (!string.IsNullOrEmpty(baseOptions.ComputerName) || provider == DeploymentWellKnownProvider.IisApp)
            {
                throw new DeploymentDetailedException("ERROR_DESTINATION_NOT_REACHABLE",
                    $"Could not reach {provider} '{path}' on '{baseOptions.ComputerName}': no IIS or Azure destination is reachable from this machine.");
            }
            // syncOptions.Rules is never read, so enabling AppOffline changes nothing here; Web
            // Deploy takes the application offline with an app_offline.htm during the sync.
            var summary = new DeploymentChangeSummary();
            var parameters = syncOptions.DeclaredParameters.Concat(SyncParameters).ToList();
            var written = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var file in SourceFiles().ToList())
            {
                byte[] content;
                using (var stream = file.Value())
                using (var buffer = new MemoryStream())
                {
                    stream.CopyTo(buffer);
                    content = buffer.ToArray();
                }
                content = ApplyParameters(file.Key, content, parameters, summary);

                var target = Path.GetFullPath(Path.Combine(path, file.Key));
                written.Add(target);
                var exists = File.Exists(target);
                if (exists && File.ReadAllBytes(target).SequenceEqual(content))
                {
                    continue;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.WriteAllBytes(target, content);
                baseOptions.OnTrace(TraceLevel.Info, (exists ? "Updating" : "Adding") + " file (" + target + ").");
                if (exists) summary.ObjectsUpdated++; else summary.ObjectsAdded++;
            }
            if (!syncOptions.DoNotDelete && Directory.Exists(path))
            {
                // Only files are removed and emptied folders stay, whereas Web Deploy also deletes
                // folders that the source lacks.
                foreach (var stale in Directory.GetFiles(path, "*", SearchOption.AllDirectories).Where(x => !written.Contains(Path.GetFullPath(x))))
                {
                    File.Delete(stale);
                    baseOptions.OnTrace(TraceLevel.Info, "Deleting file (" + stale + ").");
                    summary.ObjectsDeleted++;
                }
            }
            return summary;
        }

        /// <summary>
        /// Scope is a regular expression on the file's path (written with backslashes); Match is
        /// an XPath for XmlFile entries and a regular expression for TextFile entries.
        /// </summary>
        private static byte[] ApplyParameters(string relativePath, byte[] content, List<DeploymentSyncParameter> parameters, DeploymentChangeSummary summary)
        {
            var scopePath = "\\" + relativePath.Replace('/', '\\');
            foreach (var parameter in parameters)
            {
                var value = parameter.Value ?? parameter.DefaultValue;
                foreach (var entry in parameter.Entries.Where(x => x.Scope != null && Regex.IsMatch(scopePath, x.Scope, RegexOptions.IgnoreCase)))
                {
                    if (entry.Kind.Equals("XmlFile", StringComparison.OrdinalIgnoreCase))
                    {
                        var document = new XmlDocument { PreserveWhitespace = true };
                        using (var reader = new MemoryStream(content))
                        {
                            document.Load(reader);
                        }
                        foreach (XmlNode node in document.SelectNodes(entry.Match))
                        {
                            if (node is XmlAttribute) node.Value = value; else node.InnerText = value;
                        }
                        using (var output = new MemoryStream())
                        {
                            document.Save(output);
                            content = output.ToArray();
                        }
                    }
                    else if (entry.Kind.Equals("TextFile", StringComparison.OrdinalIgnoreCase))
                    {
                        content = Encoding.UTF8.GetBytes(Regex.Replace(Encoding.UTF8.GetString(content), entry.Match, value));
                    }
                    else
                    {
                        // Other kinds, such as ProviderPath, are skipped here without counting a
                        // change; Web Deploy applies them.
                        continue;
                    }
                    summary.ParameterChanges++;
                }
            }
            return content;
        }

        public void Dispose()
        {
            package?.Dispose();
        }
    }

    public class DeploymentSyncParameter
    {
        private readonly List<DeploymentSyncParameterEntry> entries = new List<DeploymentSyncParameterEntry>();

        public DeploymentSyncParameter(string name, string description, string defaultValue, string tags)
        {
            Name = name;
            Description = description;
            DefaultValue = defaultValue;
            Tags = tags;
        }

        public string Name { get; }
        public string Description { get; }
        public string DefaultValue { get; }
        public string Tags { get; }
        public string Value { get; set; }
        public IEnumerable<DeploymentSyncParameterEntry> Entries => entries;

        public void Add(DeploymentSyncParameterEntry entry)
        {
            entries.Add(entry);
        }
    }

    public class DeploymentSyncParameterEntry
    {
        internal DeploymentSyncParameterEntry(string kind, string scope, string match)
        {
            Kind = kind;
            Scope = scope;
            Match = match;
        }

        public string Kind { get; }
        public string Scope { get; }
        public string Match { get; }
    }
}
