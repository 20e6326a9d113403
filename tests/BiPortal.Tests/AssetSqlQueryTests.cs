using System.Collections.Generic;
using BiPortal.Classes.Queries;
using Xunit;

namespace BiPortal.Tests
{
    public class AssetSqlQueryTests
    {
        // Popular and recent assets are the top 20 of their ranking, while a raw clause sent by a
        // client is never written into the statement.
        [Fact]
        public void PopularQueryKeepsItsTopTwentyAndDropsAClientClause()
        {
            var pairs = new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("WhereBy", "1 = 1") };

            string sql = new AssetSqlQuery(pairs).SelectBy(QueryType.WhatsHot, "user", "1,2").LimitRows(20).JoinBy().WhereBy();

            Assert.Contains("a.RowNumber <= 20", sql);
            Assert.DoesNotContain("1 = 1", sql);
        }

        // A search whose view type names the search itself runs the full-text search once, ranked.
        [Fact]
        public void SearchWithTheSearchViewTypeRunsTheFullTextSearch()
        {
            var pairs = new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("qType", "Search"), new KeyValuePair<string, string>("search", "sales") };

            string sql = new AssetSqlQuery(pairs).SelectBy(QueryType.Search, "user", "1,2").JoinBy().WhereBy().OrderBy();

            Assert.Contains("FREETEXTTABLE", sql);
            Assert.Contains("ORDER BY a.searchRank DESC", sql);
        }
    }
}
