/*
 * Each test writes a .publishsettings document to a unique temporary path, hands it to
 * AzureProfileReader.ReadNewProfile, and then reads the reader's properties. The first test shows
 * that the MSDeploy profile is picked out of several and that its databases become key/value
 * entries. The second reuses one reader for two files, so state left over from an earlier read
 * would show.
 */
using System;
using System.IO;
using Perspective.WebDeploy.FileWrappers;
using Xunit;

namespace PerspectiveWebDeploy.Tests
{
    // The Azure target reads its MSDeploy profile from a .publishsettings file.
    public class AzureProfileReaderTests
    {
        private static string WriteProfile(string body)
        {
            // A GUID name keeps runs from clashing.
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".publishsettings");
            File.WriteAllText(path, "<publishData>" + body + "</publishData>");
            return path;
        }

        [Fact]
        public void ReadsTheMsDeployProfileAndItsDatabases()
        {
            // The FTP profile comes first with values of "f", so any of its values appearing would
            // show the wrong profile was read.
            var path = WriteProfile(
                "<publishProfile publishMethod='FTP' publishUrl='ftp://x' userName='f' msdeploySite='f' userPWD='f' />" +
                "<publishProfile publishMethod='MSDeploy' publishUrl='site.scm.example:443' userName='$site' msdeploySite='site' userPWD='pw'>" +
                "<databases><add name='Db' connectionString='Server=db;' /></databases></publishProfile>");
            var reader = new AzureProfileReader();

            reader.ReadNewProfile(path);

            Assert.Equal("site.scm.example:443", reader.PublishUrl);
            Assert.Equal("site", reader.SiteName);
            Assert.Equal("$site", reader.Username);
            Assert.Equal("pw", reader.Password);
            // The add element's name becomes the key and its connectionString becomes the value.
            var db = Assert.Single(reader.DatabaseEntries);
            Assert.Equal("Db", db.Key);
            Assert.Equal("Server=db;", db.Value);
        }

        [Fact]
        public void AProfileMissingAnAttributeFailsAndKeepsNoEarlierValues()
        {
            var reader = new AzureProfileReader();
            reader.ReadNewProfile(WriteProfile("<publishProfile publishMethod='MSDeploy' publishUrl='u' userName='n' msdeploySite='s' userPWD='p' />"));

            // The second profile has only publishUrl, and the error names userName.
            var ex = Assert.Throws<Exception>(() => reader.ReadNewProfile(WriteProfile("<publishProfile publishMethod='MSDeploy' publishUrl='u2' />")));

            Assert.Contains("userName", ex.Message);
            // The new PublishUrl is already set when the read fails, while SiteName is empty
            // rather than "s", so earlier values are cleared before the new file is read.
            Assert.Equal("u2", reader.PublishUrl);
            Assert.Equal(string.Empty, reader.SiteName);
        }
    }
}
