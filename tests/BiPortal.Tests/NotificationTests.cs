using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using BiPortal.Classes.DirectoryServices.Azure;
using BiPortal.Classes.Notifications;
using BiPortal.Classes.Notifications.Helpers;
using BiPortal.Classes.Notifications.Services;
using Newtonsoft.Json;
using Xunit;

namespace BiPortal.Tests
{
    public class NotificationTests
    {
        // Seeding and "reset to default" give each mail template the body of its shipped .tpl
        // file, and the file uses only tokens the template offers for substitution.
        [Fact]
        public void EveryDefaultTemplateReadsItsShippedBodyWithTheTokensItDeclares()
        {
            using (new SiteFolder("Content/templates"))
            {
                foreach (var template in Templates.GetDefaultTemplates())
                {
                    var body = template.ReadTemplateBodyFromFile();
                    var used = Regex.Matches(body, "{{[^}]+}}").Cast<Match>().Select(m => m.Value);
                    Assert.Subset(new HashSet<string>(JsonConvert.DeserializeObject<string[]>(template.Tokens)), new HashSet<string>(used));
                }
            }
        }

        // SMTP settings need a server, a port up to 65535 and a sender address.
        [Fact]
        public void SmtpSettingsNeedServerPortAndSenderWithinThePortRange()
        {
            var smtp = new SmtpMailServer { SmtpServer = "mail.example.com", SmtpPort = 587 };
            Assert.False(smtp.IsValid(out var message));
            Assert.Equal("Smtp Server, Port and Sender Email are required.", message);

            smtp.SenderEmail = "portal@example.com";
            Assert.True(smtp.IsValid(out message));
            Assert.Equal("", message);

            smtp.SmtpPort = 65536;
            Assert.False(smtp.IsValid(out message));
            Assert.Equal("Provided SMTP port is greater than allowed value", message);
        }

        // Graph mail needs the settings of its chosen sign-in kind; an unset kind is an error.
        [Fact]
        public void GraphSettingsAreCheckedForTheChosenSignInKind()
        {
            var graph = new GraphApiMailServer { AuthType = AzureAuthType.ClientCredentials, TenantId = "t", ClientId = "c", Upn = "portal@example.com", ClientSecret = "s" };
            Assert.True(graph.IsValid(out var message));

            graph.AuthType = AzureAuthType.RopcFromKeyVault;
            Assert.False(graph.IsValid(out message));
            Assert.Equal("Vault Uri, Upn Secret Name, Password Secret Name, Tenant Id, and Client Id are required.", message);

            graph.AuthType = AzureAuthType.None;
            Assert.Throws<Exception>(() => graph.IsValid(out message));
        }

        // Neither mail server sends a body holding a script tag, in any case; nothing is sent.
        [Fact]
        public async Task MailServersRefuseABodyWithAScriptTag()
        {
            var smtp = new SmtpMailServer { SmtpServer = "mail.example.invalid", SmtpPort = 25, SenderEmail = "portal@example.com" };
            var graph = new GraphApiMailServer { TenantId = "t", ClientId = "c", Upn = "u", Password = "p" };

            foreach (IMailServer server in new IMailServer[] { smtp, graph })
            {
                var ex = await Assert.ThrowsAsync<Exception>(() => server.SendEmailAsync("ann@example.com", "Hi", "<p>Hi</p><SCRIPT>x()</SCRIPT>"));
                Assert.Equal("Possible Cross Site Scripting attempt detected.", ex.Message);
            }
        }

        private class LinkProbe : Notification
        {
            internal LinkProbe() : base(NotificationChannel.Email, new SmtpMailServer()) { }
            protected override Task GetSubscribersAsync() => Task.CompletedTask;
            protected override Task PopulateEmailAndNotificationDetailsAsync() => Task.CompletedTask;
            internal string Links() => CreateAbsoluteUrl(7, "tags") + " " + CreateAbsoluteUrl("settings/drafts");
        }

        // Notification links start at the portal's base address (scheme and host of its
        // sign-in realm) and carry the source system only on a control node.
        [Fact]
        public void NotificationLinksCarryTheSourceSystemOnlyOnAControlNode()
        {
            const string settings = "<add key=\"DeploymentType\" value=\"Adfs\"/><add key=\"Wtrealm\" value=\"https://portal.example.com/bip/\"/>";
            CrossAppDomainDelegate links = () => { using (var probe = new LinkProbe()) ConfigDomain.Out(probe.Links()); };

            Assert.Equal("https://portal.example.com/app/7/tags https://portal.example.com/app/settings/drafts",
                ConfigDomain.Run(settings + "<add key=\"NodeConfiguration\" value=\"Control\"/>", links));
            Assert.Equal("https://portal.example.com/app/tags https://portal.example.com/app/settings/drafts",
                ConfigDomain.Run(settings + "<add key=\"NodeConfiguration\" value=\"Standard\"/>", links));
        }
    }
}
