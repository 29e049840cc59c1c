using System.Security.Cryptography;
using System.Text;

namespace macroon
{
    /// <summary>
    /// AES-256 in CBC mode. The 32-byte key is the SHA-256 of the key string; a random IV is put
    /// in front of the cipher text and an HMAC-SHA256 of both behind it, and the whole is Base64
    /// text.
    /// </summary>
    public static class Aes256CbcEncrypter
    {
        public static string Encrypt(string plainText, string key)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(key));
                aes.GenerateIV();
                var data = aes.IV.Concat(aes.EncryptCbc(Encoding.UTF8.GetBytes(plainText), aes.IV)).ToArray();
                return Convert.ToBase64String(data.Concat(mac(data, key)).ToArray());
            }
        }

        /// <summary>
        /// Throws when the text was not made with the same key or is no Base64.
        /// </summary>
        public static string Decrypt(string cipherText, string key)
        {
            var bytes = Convert.FromBase64String(cipherText);
            var data = bytes.Take(bytes.Length - 32).ToArray();
            if (data.Length < 32 || !CryptographicOperations.FixedTimeEquals(mac(data, key), bytes.AsSpan(data.Length)))
                throw new CryptographicException("not made with this key");
            using (var aes = Aes.Create())
            {
                aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(key));
                var plain = aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16));
                return Encoding.UTF8.GetString(plain);
            }
        }

        private static byte[] mac(byte[] data, string key)
        {
            return HMACSHA256.HashData(SHA256.HashData(Encoding.UTF8.GetBytes("mac." + key)), data);
        }
    }
}
