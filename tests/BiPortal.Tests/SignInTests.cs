/*
 * The portal's ADFS OWIN set-up and a /Login branch are driven by hand-made OWIN environment
 * dictionaries instead of a host. The GET reads the sign-in page, and the POST replays what that
 * page's form would send. Status and Location are then read back from the same dictionary the
 * pipeline wrote into.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using BiPortal.Classes.DirectoryServices.Adfs;
using Microsoft.Owin.Builder;
using Owin;
using Xunit;

namespace BiPortal.Tests
{
    // /Login challenges the sign-in middleware, whose page posts the user's claims back; the
    // portal's own SecurityTokenValidated then runs, and without a database its AuthenticationFailed
    // sends the user to the error page, with the message escaped, instead of signing in.
    public class SignInTests
    {
        [Fact]
        public async Task AdfsSignInRaisesThePortalsHandlersAndAFailureEndsOnTheErrorPage()
        {
            var app = new AppBuilder();
            // This comes before Map so its middleware sees the response of the /Login branch on
            // the way back and acts on the challenge.
            new AdfsConfiguration().ConfigureDirectory(app);
            app.Map("/Login", login => login.Run(context =>
            {
                // The branch only records a challenge; the page itself comes from the middleware
                // registered above.
                new AdfsLogin().SignInChallenge(context);
                return Task.FromResult(0);
            }));
            var pipeline = app.Build();

            // Each call builds a fresh environment. The header dictionaries ignore case so the
            // lookup of "Location" below works, and OnSendingHeaders is a no-op, so callbacks
            // registered there never run.
            async Task<Dictionary<string, object>> Send(string method, string path, string body)
            {
                var env = new Dictionary<string, object>
                {
                    ["owin.RequestMethod"] = method,
                    ["owin.RequestScheme"] = "https",
                    ["owin.RequestPath"] = path,
                    ["owin.RequestHeaders"] = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase),
                    ["owin.RequestBody"] = new MemoryStream(Encoding.UTF8.GetBytes(body)),
                    ["owin.ResponseHeaders"] = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase),
                    ["owin.ResponseBody"] = new MemoryStream(),
                    ["server.OnSendingHeaders"] = new Action<Action<object>, object>((callback, state) => { }),
                };
                await pipeline(env);
                return env;
            }

            var page = await Send("GET", "/Login", "");
            Assert.Contains("action=\"/signin-federation\"", Encoding.UTF8.GetString(((MemoryStream)page["owin.ResponseBody"]).ToArray()));

            // A fresh random value, the base64 of 16 GUID bytes, is used as the claim value.
            string objectId = Convert.ToBase64String(Guid.NewGuid().ToByteArray());
            // The form body holds redirectUri "/" and one claim written as type=value, escaped as
            // a whole.
            var posted = await Send("POST", "/signin-federation", "redirectUri=%2F&claims=" + Uri.EscapeDataString(
                "http://schemas.microsoft.com/LiveID/Federation/2008/05/ImmutableID=" + objectId));

            Assert.Equal(302, posted["owin.ResponseStatusCode"]);
            string location = ((Dictionary<string, string[]>)posted["owin.ResponseHeaders"])["Location"][0];
            // The text after the first '=' is the message. For example,
            // "/Home/Error?message=A%20b" gives "A b", and re-escaping it must give back the same
            // Location, which shows the message was escaped.
            string message = Uri.UnescapeDataString(location.Substring(location.IndexOf('=') + 1));
            Assert.Equal("/Home/Error?message=" + Uri.EscapeDataString(message), location);
        }
    }
}
