using System;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using BiPortal.Classes.DirectoryServices.Adfs;
using BiPortal.Classes.DirectoryServices.IdentServer;
using Xunit;

namespace BiPortal.Tests
{
    public class DirectoryTests
    {
        private static readonly Guid User = new Guid("01234567-89ab-cdef-0123-456789abcdef");
        private static readonly Guid Group = new Guid("fedcba98-7654-3210-fedc-ba9876543210");

        private static async Task<T> SignedIn<T>(ClaimsIdentity identity, Func<Task<T>> read)
        {
            var previous = Thread.CurrentPrincipal;
            Thread.CurrentPrincipal = new ClaimsPrincipal(identity);
            try { return await read(); }
            finally { Thread.CurrentPrincipal = previous; }
        }

        // ADFS sends the user's and groups' directory GUIDs base64-encoded in .NET byte order; the
        // signed-in user's ids are the groups followed by the user. Anything but 16 bytes is refused.
        [Fact]
        public async Task AdfsSignedInIdsAreTheDecodedGroupsThenTheUser()
        {
            var identity = new ClaimsIdentity(new[]
            {
                new Claim("http://schemas.microsoft.com/LiveID/Federation/2008/05/ImmutableID", Convert.ToBase64String(User.ToByteArray())),
                new Claim("http://schemas.xmlsoap.org/claims/Group", Convert.ToBase64String(Group.ToByteArray()))
            });
            var actions = new AdfsActions();

            Assert.Equal(new[] { Group, User }, await SignedIn(identity, actions.GetSignedInObjectGuids));
            Assert.Equal(User, await SignedIn(identity, () => Task.FromResult(actions.GetCurrentUserId())));
            Assert.Throws<ArgumentException>(() => BiPortal.Classes.DirectoryServices.Adfs.ClaimHelper.DecodeObjectId(Convert.ToBase64String(new byte[4])));
        }

        // The identity server's "providersub" claim is the user's GUID; SignalR hubs read it from
        // the principal of the hub call, not from the current thread.
        [Fact]
        public async Task IdentityServerUserIdComesFromTheProviderSubClaimOfThePrincipalGiven()
        {
            var actions = new IdentServerActions();
            var hubUser = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim("providersub", User.ToString()) }));
            var threadUser = new ClaimsIdentity(new[] { new Claim("providersub", Group.ToString()) });

            Assert.Equal(User, await SignedIn(threadUser, () => Task.FromResult(actions.GetSignalRCurrentUserId(hubUser))));
            Assert.Equal(Group, await SignedIn(threadUser, () => Task.FromResult(actions.GetCurrentUserId())));
        }
    }
}
