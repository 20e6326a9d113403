using BiPortal.Classes.Connectors.PbiServer;
using Xunit;

namespace BiPortal.Tests
{
    public class CompileMendsTests
    {
        // The report server connector registers SQL and cube data sources from their definitions.
        [Fact]
        public void ReportServerDataSourcesAreReadFromTheConnectString()
        {
            const string connectString = "Server=bi01; Catalog=Sales;Cube=Orders;";

            Assert.True(PbisDataSources.IsValid("OLEDB-MD") && PbisDataSources.IsCube("OLEDB-MD"));
            Assert.False(PbisDataSources.IsValid("ODBC"));
            Assert.Equal("bi01", PbisDataSources.GetConStringValue(connectString, "data source", "server"));
            Assert.Equal("Sales", PbisDataSources.GetConStringValue(connectString, "initial catalog", "catalog"));
            Assert.Equal("Orders", PbisDataSources.GetConStringValue(connectString, "cube"));
        }
    }
}
