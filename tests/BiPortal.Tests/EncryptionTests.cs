using BiPortal.Classes.Utils;
using Xunit;

namespace BiPortal.Tests
{
    // Connector passwords are stored through Encryption and read back before each sync.
    public class EncryptionTests
    {
        [Fact]
        public void EncryptedSecretDecryptsToTheSameTextAndDiffersEachTime()
        {
            var first = Encryption.Encrypt("s3cret pässword");
            var second = Encryption.Encrypt("s3cret pässword");

            Assert.NotEqual(first, second);
            Assert.Equal("s3cret pässword", Encryption.Decrypt(first));
            Assert.Equal("s3cret pässword", Encryption.Decrypt(second));
        }
    }
}
