using System.Security.Cryptography;
using Newtonsoft.Json.Linq;

namespace macroon.Tests
{
    public class SupporterTests
    {
        [Fact]
        public async Task UndecryptableExtStateIsClearedAndSupporterStaysUnverified()
        {
            // Made with some other key: it can't be the state of this payer on this core.
            var foreign = Aes256CbcEncrypter.Encrypt("{\"timestamp\":\"2099-01-01T00:00:00Z\",\"bmc_email\":\"payer@example.org\"}", "another key");
            await using var p = await TestProgram.Start($"{{\"ext_state\":\"{foreign}\"}}");
            TestProgram.Log.Clear();
            var ext = TestProgram.Ext;
            var config = Path.Combine(p.Dir, "data", "config.json");

            ext.SetPayerEmail(" Payer@Example.org ");
            // The check logs the failed decryption, then the failed fetch of the supporter list.
            Assert.True(await TestProgram.Until(() => (string)JObject.Parse(File.ReadAllText(config))["ext_state"] == "", 15000), "ext_state not cleared");
            Assert.True(await TestProgram.Until(() => TestProgram.Log.Contains("developer.example") || TestProgram.Log.Contains("HttpRequestException"), 10000), "supporter list not asked");
            await Task.Delay(500);
            Assert.False(ext.IsSupporterVerified);
            Assert.Equal(-1, ext.BmcState);
            Assert.Equal("", (string)JObject.Parse(File.ReadAllText(config))["ext_state"]);
        }

        [Fact]
        public void TextMadeWithAnotherKeyDoesNotDecrypt()
        {
            var plain = "{\"timestamp\":\"2025-01-01T00:00:00Z\",\"bmc_email\":\"a@b.c\"}";
            var cipher = Aes256CbcEncrypter.Encrypt(plain, "key one");
            Assert.Equal(plain, Aes256CbcEncrypter.Decrypt(cipher, "key one"));
            Assert.NotEqual(cipher, Aes256CbcEncrypter.Encrypt(plain, "key one"));
            Assert.DoesNotContain("a@b.c", cipher);
            // Each cipher text (random IV) must be refused under any other key, not only most of them.
            for (var i = 0; i < 1000; i++)
            {
                var c = Aes256CbcEncrypter.Encrypt(plain, "key one");
                Assert.ThrowsAny<CryptographicException>(() => Aes256CbcEncrypter.Decrypt(c, "key two"));
            }
        }
    }
}
