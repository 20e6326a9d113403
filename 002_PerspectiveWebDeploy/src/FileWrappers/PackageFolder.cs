/*
 * Finds package inputs by extension in a folder: the first .zip file is the source package and the
 * first .publishsettings file is the Azure profile. The static helpers run the same zip lookup on
 * the current working directory, and GetExtractFolder creates an Extract subfolder there when it
 * is first needed.
 */
using System;
using System.IO;

namespace Perspective.WebDeploy.FileWrappers
{
    internal class PackageFolder
    {
        internal string Path { get; private set; }

        internal PackageFolder(string folderPath)
        {
            Path = folderPath;
        }

        internal string LocateSourceZipInPackage()
        {
            return LocateFirstFileOfType(".zip");
        }

        internal string LocatePublishProfileInPackage()
        {
            return LocateFirstFileOfType(".publishsettings");
        }

        /// <summary>
        /// Returns the first file whose extension matches without regard to case, so APP.ZIP
        /// matches .zip. Returns an empty string when nothing matches, and callers test for empty,
        /// not null. Subfolders are not searched.
        /// </summary>
        private string LocateFirstFileOfType(string fileExtension)
        {
            string locatedFile = string.Empty;

            var allItems = Directory.GetFiles(Path);
            for (int i = 0; i < allItems.Length; i++)
            {
                if (System.IO.Path.GetExtension(allItems[i]).Equals(fileExtension, StringComparison.InvariantCultureIgnoreCase))
                {
                    locatedFile = allItems[i];
                    break;
                }
            }

            return locatedFile;
        }

        internal static string GetExistingFile()
        {
            var packageFolder = new PackageFolder(Directory.GetCurrentDirectory());
            return packageFolder.LocateSourceZipInPackage();
        }

        internal static bool HasExistingFile()
        {
            var packageFolder = new PackageFolder(Directory.GetCurrentDirectory());
            return packageFolder.LocateSourceZipInPackage() != string.Empty;
        }

        internal static string GetExtractFolder()
        {
            string currentFolder = Directory.GetCurrentDirectory();
            // The folder is created on first use and reused after that, with its contents left as
            // they are.
            if (!Directory.Exists(currentFolder + "\\Extract"))
            {
                Directory.CreateDirectory(currentFolder + "\\Extract");
            }

            return currentFolder + "\\Extract";
        }

    }
}
