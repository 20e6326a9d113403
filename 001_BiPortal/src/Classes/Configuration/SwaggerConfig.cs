/*
 * Turns on the Swagger document and UI only when the EnableSwagger app setting parses as true; a
 * missing or unparsable value leaves both off.
 */
using Swashbuckle.Application;
using System.Linq;
using System.Web.Http;
using System.Configuration;
using System;

namespace BiPortal.Classes.Configuration
{
    /// <summary>
    /// Used by the dotnet framework
    /// </summary>
    public class SwaggerConfig
    {
        public static void Register(HttpConfiguration config)
        {
            bool enableSwagger;
            // TryParse accepts "true" in any letter case, with surrounding spaces allowed; null or
            // other text returns false.
            if (Boolean.TryParse(ConfigurationManager.AppSettings["EnableSwagger"], out enableSwagger))
            {
                if (enableSwagger)
                {
                    config.EnableSwagger(c =>
                    {
                        c.SingleApiVersion("v1", "Landeto Publish");
                        // Clients send the key in an ApiKey request header. The UI supplies it
                        // through EnableApiKeySupport, which uses the same name and location.
                        c.ApiKey("ApiKey").Description("A valid API key generated in Landeto Publish.").Name("ApiKey").In("header");
                        // When several actions share a route, only the first description appears
                        // in the document.
                        c.ResolveConflictingActions(apiDescriptions => apiDescriptions.First());
                    })
                    .EnableSwaggerUi(c =>
                    {
                        c.DocumentTitle("Landeto Publish API Explorer");
                        c.EnableApiKeySupport("ApiKey", "header");
                        c.DisableValidator();
                    });
                }
            }
        }
    }
}
