/*
 * Rewrites the JSON configuration of every source system of type PBI. It switches on import of
 * dashboards, reports and datasets, and switches off the three app imports. Each configuration is
 * deserialized into PbiConfiguration, has its six flags set, and is serialized again with default
 * settings. One save covers all connectors.
 */
using System;
using System.Linq;
using System.Web;
using BiPortal.Models;
using BiPortal.Models.Entities;
using BiPortal.Models.Enums;
using Newtonsoft.Json;
using BiPortal.Classes.Connectors.Pbi;

namespace BiPortal.Classes.SeedUpdates
{
    //PBI actions configuration
    public class LP861B : ISeedUpdate
    {
        public string StoryId
        {
            get { return "LP861B"; }
        }

        public void Run(BiPortalDbContext ctx)
        {
            // Update ALL existing PBI connectors
            UpdatePbiConnectors(ctx);
        }

        private void UpdatePbiConnectors(BiPortalDbContext ctx)
        {
            var pbiConnectors = ctx.SourceSystems.Where(x => x.Type == ConnectorTypes.PBI.ToString());

            foreach (var pbiConnector in pbiConnectors)
            {
                pbiConnector.Configuration = AddConfigSettings(pbiConnector.Configuration);
            }
            ctx.SaveChanges();
        }

        private string AddConfigSettings(string configString)
        {
            // Deserialize to PowerBi Config
            var config = JsonConvert.DeserializeObject<PbiConfiguration>(configString);

            config.ImportDashboards = true;
            config.ImportReports = true;
            config.ImportDatasets = true;
            config.ImportAppDashboards = false;
            config.ImportAppReports = false;
            config.ImportAppTiles = false;

            // Setup serialization settings
            var settings = new JsonSerializerSettings();

            // Serialize to JSON and return string
            return JsonConvert.SerializeObject(config, settings);
        }
    }
}
