using System.Security.Cryptography;
using System.Text;
using ValdaTec.Abstract.Crypto;
using ValdaTec.Abstract.DotNetFramework;
using Newtonsoft.Json;

namespace ValdaTec.Concrete.Crypto
{
    /// <summary>
    /// Protects objects for this machine with DPAPI: the object is serialized to JSON and protected in the
    /// local machine scope, so every process of the product on this machine can read it back.
    /// </summary>
    public class DataProtectionProvider : IDataProtectionProvider
    {
        private readonly IDpapi dpapi;

        public DataProtectionProvider(IDpapi dpapi)
        {
            this.dpapi = dpapi;
        }

        public byte[] Encrypt<T>(T data, byte[] secondaryEntropy = null) where T : class, new()
        {
            var json = JsonConvert.SerializeObject(data);
            return dpapi.Protect(Encoding.UTF8.GetBytes(json), secondaryEntropy, DataProtectionScope.LocalMachine);
        }

        public T Decrypt<T>(byte[] data, byte[] secondaryEntropy = null) where T : class, new()
        {
            var raw = dpapi.Unprotect(data, secondaryEntropy, DataProtectionScope.LocalMachine);
            return JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(raw));
        }
    }
}
