/*
 * Version strings compared with the configured SqlVersion. The values 2016, 2017 and 2019 select
 * portal-style report URLs.
 */
namespace BiPortal.Classes.Connectors.Ssrs
{
    internal class SqlVersions
    {
        internal const string Sql2012 = "2012";
        internal const string Sql2014 = "2014";
        internal const string Sql2016 = "2016";
        internal const string Sql2017 = "2017";
        internal const string Sql2019 = "2019";
    }
}
