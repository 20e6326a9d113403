using System;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using BiPortal.Models;
using Xunit;

namespace BiPortal.Tests
{
    // Every database job rests on the portal's EF6 model; it is built here for SQL Server without
    // a server, through the portal's own DbConfiguration and provider.
    public class EntityModelTests
    {
        private class SqlServer2012 : IManifestTokenResolver
        {
            public string ResolveManifestToken(System.Data.Common.DbConnection connection) => "2012";
        }

        [Fact]
        public void ThePortalModelBuildsForSqlServerWithUnpluralisedTableNames()
        {
            var domain = AppDomain.CreateDomain("model", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile });
            domain.DoCallBack(() =>
            {
                DbConfiguration.Loaded += (s, e) => e.ReplaceService<IManifestTokenResolver>((r, k) => new SqlServer2012());
                var edmx = new StringWriter();
                using (var context = new BiPortalDbContext())
                using (var writer = XmlWriter.Create(edmx))
                {
                    EdmxWriter.WriteEdmx(context, writer);
                }
                AppDomain.CurrentDomain.SetData("edmx", edmx.ToString());
            });
            var model = XDocument.Parse((string)domain.GetData("edmx"));

            // Tables keep their entity names (no pluralising), and the storage model is SQL Server's.
            XNamespace ssdl = "http://schemas.microsoft.com/ado/2009/11/edm/ssdl";
            var schema = model.Descendants(ssdl + "Schema").Single();
            Assert.Equal("Microsoft.Data.SqlClient", (string)schema.Attribute("Provider"));
            var tables = schema.Descendants(ssdl + "EntitySet").Select(x => (string)x.Attribute("Table") ?? (string)x.Attribute("Name")).ToList();
            Assert.Contains("Tile", tables);
            Assert.Contains("SourceSystem", tables);
            Assert.DoesNotContain("Tiles", tables);
        }
    }
}
