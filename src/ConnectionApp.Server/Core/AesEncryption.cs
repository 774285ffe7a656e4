using System.Security.Cryptography;
using System.Text;

namespace ConnectionApp.Server.Core
{
    /// <summary>
    /// AES encryption of text, with a key and an initialization vector derived from two secrets.
    /// </summary>
    public static class AesEncryption
    {
        public static string Encrypt(string plainText, string key, string secret)
        {
            using var aes = Create(key, secret);
            var plainBytes = Encoding.UTF8.GetBytes(plainText);
            return Convert.ToBase64String(aes.EncryptCbc(plainBytes, aes.IV));
        }

        public static string Decrypt(string cipherText, string key, string secret)
        {
            using var aes = Create(key, secret);
            var plainBytes = aes.DecryptCbc(Convert.FromBase64String(cipherText), aes.IV);
            return Encoding.UTF8.GetString(plainBytes);
        }

        private static Aes Create(string key, string secret)
        {
            var aes = Aes.Create();
            aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(key));
            aes.IV = MD5.HashData(Encoding.UTF8.GetBytes(secret));
            return aes;
        }
    }
}
