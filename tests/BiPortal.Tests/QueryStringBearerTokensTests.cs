using System.Collections.Generic;
using System.Threading.Tasks;
using BiPortal.Classes.DirectoryServices;
using Microsoft.Owin.Builder;
using Owin;
using Xunit;

namespace BiPortal.Tests
{
    // SignalR and /api clients that can't send headers pass their token as ?bearer_token=; the
    // bearer middleware after it must see it as the Authorization header.
    public class QueryStringBearerTokensTests
    {
        [Fact]
        public async Task QueryStringTokenReachesLaterMiddlewareAsBearerHeader()
        {
            var app = new AppBuilder();
            app.UseQueryStringBearerValidation();
            string seen = null;
            app.Use((context, next) => { seen = context.Request.Headers.Get("Authorization"); return next(); });

            await app.Build()(new Dictionary<string, object>
            {
                ["owin.RequestQueryString"] = "bearer_token=abc.def",
                ["owin.RequestHeaders"] = new Dictionary<string, string[]>()
            });

            Assert.Equal("Bearer abc.def", seen);
        }
    }
}
