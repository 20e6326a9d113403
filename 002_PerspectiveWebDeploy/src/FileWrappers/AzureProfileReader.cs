/*
 * Loads an Azure publish-settings XML file and pulls the MSDeploy profile's endpoint, site,
 * credentials and database connection entries into properties. ReadNewProfile clears earlier
 * results first, so one reader can be reused for several files. A missing required attribute stops
 * the read with an exception.
 */
using Perspective.WebDeploy.Classes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Perspective.WebDeploy.FileWrappers
{
    internal class AzureProfileReader
    {
        internal string PublishUrl { get; private set; }
        internal string SiteName { get; private set; }
        internal string Username { get; private set; }
        internal string Password { get; private set; }
        internal List<KeyValue> DatabaseEntries { get; set; }

        internal AzureProfileReader()
        {
            // The list must exist before ResetOutputs runs, because ResetOutputs clears it rather
            // than creating it.
            DatabaseEntries = new List<KeyValue>();
            ResetOutputs();
        }

        internal void ReadNewProfile(string profileLocation)
        {
            ResetOutputs();
            var xmlDoc = new XmlDocument();
            xmlDoc.Load(profileLocation);

            var selectedProfile = xmlDoc.SelectSingleNode("/publishData/publishProfile[@publishMethod='MSDeploy']");
            // The descendant axis finds add elements at any depth under databases, and each one
            // gives a name and connection string pair.
            var databaseNodes = selectedProfile.SelectNodes("databases//add").OfType<XmlNode>();

            DatabaseEntries = databaseNodes.Select(x => new KeyValue
            {
                Key = x.Attributes["name"].Value,
                Value = x.Attributes["connectionString"].Value
            })
            .ToList();

            // If any of these four attributes is absent, GetSingleValue throws, and the properties
            // assigned before that one keep their new values.
            PublishUrl = GetSingleValue(selectedProfile, "publishUrl");
            Username = GetSingleValue(selectedProfile, "userName");
            SiteName = GetSingleValue(selectedProfile, "msdeploySite");
            Password = GetSingleValue(selectedProfile, "userPWD");
        }

        private void ResetOutputs()
        {
            PublishUrl = string.Empty; 
            Username = string.Empty;
            Password = string.Empty;
            SiteName = string.Empty;
            DatabaseEntries.Clear();
        }

        private string GetSingleValue(XmlNode node, string attributeName)
        {
            // The null-conditional covers a node with no attribute collection as well as a missing
            // attribute, and both end in the exception below.
            if (node.Attributes?[attributeName] != null)
            {
                return node.Attributes[attributeName].Value;
            }
            throw new Exception("Invalid Azure publish profile, could not find $" + attributeName);
        }
    }
}
