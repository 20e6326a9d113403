using System;
using System.Collections.Generic;
using BiPortal.Classes.DirectoryServices.Azure;
using BiPortal.Models.DTOs;
using Xunit;

namespace BiPortal.Tests
{
    public class AzureActionsTests
    {
        [Fact]
        public void AMembershipThatCannotBeLookedUpIsMarkedOnItsEntryInsteadOfThrown()
        {
            // No Azure settings here, so the Graph sign-in fails before any call leaves the machine.
            var memberships = new List<MembershipDebug> { new MembershipDebug(Guid.NewGuid()), new MembershipDebug(Guid.NewGuid()) };

            new AzureActions().GetMemberships(ref memberships);

            Assert.All(memberships, m => Assert.True(m.Error && !m.Resolved && m.ErrorMessage.Length > 0));
        }
    }
}
