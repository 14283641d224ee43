using System.Security.Cryptography;
using System.Text;

namespace Violet.API.DataAccessLayer.Common
{
    /// <summary>Per-tenant keys derived from the setting Security:EncryptionSecret.</summary>
    public class ClsCommon : IDisposable
    {
        private readonly byte[] _secret;

        public ClsCommon(IConfiguration configuration)
        {
            _secret = Encoding.UTF8.GetBytes(configuration["Security:EncryptionSecret"] ?? throw new InvalidOperationException("Security:EncryptionSecret is not set"));
        }

        /// <summary>Base64 of SHA-256 over the secret and the domain id.</summary>
        public string GetEncryptionKey(long refDomainId)
        {
            return Convert.ToBase64String(SHA256.HashData(_secret.Concat(Encoding.UTF8.GetBytes(":" + refDomainId)).ToArray()));
        }

        public void Dispose()
        {
            CryptographicOperations.ZeroMemory(_secret);
        }
    }
}
