using System.Security.Claims;
using System.Threading.Tasks;
using BiPortal.Classes.DirectoryServices.Azure;
using Xunit;

namespace BiPortal.Tests
{
    public class AzureClaimHelperTests
    {
        [Fact]
        public async Task GroupsComeFromTheTokenWhenItNamesNoGroupOverage()
        {
            var identity = new ClaimsIdentity(new[]
            {
                new Claim("groups", "7d1e0c4a-1111-4c4c-9d9d-000000000001"),
                new Claim("groups", "7d1e0c4a-1111-4c4c-9d9d-000000000002"),
                new Claim("_claim_names", "{\"roles\":\"src1\"}")
            });

            var groups = await ClaimHelper.GetGroups(identity);

            Assert.Equal(new[] { "7d1e0c4a-1111-4c4c-9d9d-000000000001", "7d1e0c4a-1111-4c4c-9d9d-000000000002" }, groups);
        }
    }
}
