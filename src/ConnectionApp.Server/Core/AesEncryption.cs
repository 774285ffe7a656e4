using System.Security.Cryptography;
using System.Text;

namespace ConnectionApp.Server.Core
{
    /// <summary>
    /// AES encryption of text, with a key derived from two secrets and a new initialization vector for each text, kept before it.
    /// </summary>
    public static class AesEncryption
    {
        public static string Encrypt(string plainText, string key, string secret)
        {
            using var aes = Create(key, secret);
            var plainBytes = Encoding.UTF8.GetBytes(plainText);
            // The output is base64 of the 16-byte IV followed by the CBC ciphertext. Aes.Create
            // supplies a new random IV each time.
            return Convert.ToBase64String([.. aes.IV, .. aes.EncryptCbc(plainBytes, aes.IV)]);
        }

        public static string Decrypt(string cipherText, string key, string secret)
        {
            using var aes = Create(key, secret);
            var cipherBytes = Convert.FromBase64String(cipherText);
            // The first 16 bytes are the IV (one AES block). Input shorter than that throws.
            var plainBytes = aes.DecryptCbc(cipherBytes.AsSpan(16), cipherBytes.AsSpan(0, 16));
            return Encoding.UTF8.GetString(plainBytes);
        }

        private static Aes Create(string key, string secret)
        {
            var aes = Aes.Create();
            // SHA-256 yields 32 bytes, so the key is AES-256. Only the concatenation matters:
            // "ab"+"c" and "a"+"bc" give the same key.
            aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(key + secret));
            return aes;
        }
    }
}
