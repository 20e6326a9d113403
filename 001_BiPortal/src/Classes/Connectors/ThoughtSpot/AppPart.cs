/*
 * Builds a fixed set of seven navigable areas of an application, with IDs "1" to "7". Each entry
 * gets a Url made of the base URL plus a '#' route, and an EmbedUrl that puts an embedApp=true
 * query before the same route. The App entry uses the bare base URL, or an empty string when it is
 * null.
 */
using System.Collections.Generic;

namespace BiPortal.Classes.Connectors.ThoughtSpot
{
    public class AppPart
    {
        public string Name { get; set; }
        public string Url { get; set; }
        public string EmbedUrl { get; set; }
        public string Id { get; set; }

        internal static List<AppPart> GetAppParts(string url)
        {
            return new List<AppPart>
            {
                new AppPart{Id="1", Name="Home", Url=$"{url}/#/", EmbedUrl=$"{url}/?embedApp=true#/"},
                new AppPart{Id="2", Name="Pinboards", Url=$"{url}/#/pinboards", EmbedUrl=$"{url}/?embedApp=true#/pinboards"},
                new AppPart{Id="3", Name="Data", Url=$"{url}/#/data/tables", EmbedUrl=$"{url}/?embedApp=true#/data/tables"},
                new AppPart{Id="4", Name="Search", Url=$"{url}/#/answer/", EmbedUrl=$"{url}/?embedApp=true#/answer"},
                new AppPart{Id="5", Name="Answers", Url=$"{url}/#/answers", EmbedUrl=$"{url}/?embedApp=true#/answers"},
                new AppPart{Id="6", Name="App", Url=$"{url ?? ""}", EmbedUrl=$"{url}/?primaryNavHidden=false&embedApp=true#/"},
                new AppPart{Id="7", Name="SPOTIQ", Url=$"{url}/#/insights/results", EmbedUrl=$"{url}/?embedApp=true#/insights/results"},
            };
        }
    }
}
