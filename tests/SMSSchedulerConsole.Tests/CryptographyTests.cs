/*
 * Checks Cryptography.Encrypt and Decrypt with the key the example tool and the test runs use: a
 * round trip gives the plain text back, while a wrong key, input that is not Base64 or a too-short
 * key each yield an empty string instead of an exception.
 */
using Cryptographys;
using Xunit;

namespace SMSSchedulerConsole.Tests
{
    public class CryptographyTests
    {
        const string Key = "YOUR_ENCRYPTION_KEY";
        const string Plain = "Data Source=127.0.0.1,14330;Initial Catalog=TimeCheckV2.5;User ID=u;Pwd=p;";

        [Fact]
        public void EncryptThenDecryptGivesTheTextBack()
        {
            string encrypted = Cryptography.Encrypt(Plain, Key);

            // Checked first so the round trip cannot pass merely by Encrypt handing back its input
            // unchanged.
            Assert.NotEqual(Plain, encrypted);
            Assert.Equal(Plain, Cryptography.Decrypt(encrypted, Key));
        }

        [Fact]
        public void WrongKeyTextThatIsNotBase64AndShortKeyGiveEmptyString()
        {
            string encrypted = Cryptography.Encrypt(Plain, Key);

            Assert.Equal("", Cryptography.Decrypt(encrypted, "ANOTHER_KEY"));
            Assert.Equal("", Cryptography.Decrypt("not base64!", Key));
            Assert.Equal("", Cryptography.Decrypt(encrypted, "SHORT"));
            Assert.Equal("", Cryptography.Encrypt(Plain, "SHORT"));
        }
    }
}
