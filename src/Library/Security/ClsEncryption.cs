using System.Security.Cryptography;
using System.Text;

namespace Violet.API.Security
{
    /// <summary>AES-256-CBC with a key hashed from the given key text; the random IV leads the Base64 cipher text.</summary>
    public static class ClsEncryption
    {
        public static string EncryptString(string plainText, string key)
        {
            using var aes = Aes.Create();
            aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(key));
            var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(plainText), aes.IV);
            return Convert.ToBase64String(aes.IV.Concat(cipher).ToArray());
        }

        public static string DecryptString(string cipherText, string key)
        {
            var data = Convert.FromBase64String(cipherText);
            using var aes = Aes.Create();
            aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(key));
            return Encoding.UTF8.GetString(aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16)));
        }
    }
}
