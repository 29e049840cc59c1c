using System.Security.Cryptography;
using System.Text;

namespace macroon
{
    /// <summary>
    /// AES-256 in CBC mode. The 32-byte key is the SHA-256 of the key string; a random IV is put
    /// in front of the cipher text, and the whole is Base64 text.
    /// </summary>
    public static class Aes256CbcEncrypter
    {
        public static string Encrypt(string plainText, string key)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(key));
                aes.GenerateIV();
                var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(plainText), aes.IV);
                return Convert.ToBase64String(aes.IV.Concat(cipher).ToArray());
            }
        }

        /// <summary>
        /// Throws when the text was not made with the same key (bad padding) or is no Base64.
        /// </summary>
        public static string Decrypt(string cipherText, string key)
        {
            var bytes = Convert.FromBase64String(cipherText);
            using (var aes = Aes.Create())
            {
                aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(key));
                var plain = aes.DecryptCbc(bytes.AsSpan(16), bytes.AsSpan(0, 16));
                return Encoding.UTF8.GetString(plain);
            }
        }
    }
}
