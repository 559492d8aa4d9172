using System;
using System.IO;
using ValdaTec.Abstract.Crypto;
using ValdaTec.Abstract.DataStorage.Local.Blob;
using ValdaTec.Abstract.DotNetFramework;
using Newtonsoft.Json;

namespace ValdaTec.Concrete.DataStorage.Local.Blob
{
    /// <summary>
    /// Stores objects as JSON: either as a string value under the program's registry root (HKLM), or in a file,
    /// optionally DPAPI-protected. A missing or unreadable blob loads as null.
    /// </summary>
    public class LocalBlobStorage : ILocalBlobStorage
    {
        private const int FileAttempts = 5;
        private static readonly TimeSpan FileAttemptDelay = TimeSpan.FromMilliseconds(200);

        private readonly IRegistryOperations registryOperations;
        private readonly IFileOperations fileOperations;
        private readonly IDataProtectionProvider dataProtectionProvider;

        public LocalBlobStorage(IRegistryOperations registryOperations, IFileOperations fileOperations,
            IDataProtectionProvider dataProtectionProvider)
        {
            this.registryOperations = registryOperations;
            this.fileOperations = fileOperations;
            this.dataProtectionProvider = dataProtectionProvider;
        }

        public T LoadHklm<T>(string key) where T : class, new()
        {
            try
            {
                var json = registryOperations.ReadStringFromHKLM(Constants.LocalStorage.CurrentRegistryRoot, key, null);
                return string.IsNullOrWhiteSpace(json) ? null : JsonConvert.DeserializeObject<T>(json);
            }
            catch (JsonException)
            {
                return null;
            }
        }

        public T LoadFile<T>(string filename, bool decrypt) where T : class, new()
        {
            try
            {
                if (!fileOperations.FileExists(filename)) return null;

                if (decrypt)
                {
                    var raw = fileOperations.ReadAllBytes(filename, FileAttempts, FileAttemptDelay);
                    return raw.Length == 0 ? null : dataProtectionProvider.Decrypt<T>(raw);
                }

                var json = fileOperations.ReadAllText(filename, FileAttempts, FileAttemptDelay);
                return string.IsNullOrWhiteSpace(json) ? null : JsonConvert.DeserializeObject<T>(json);
            }
            catch (Exception ex) when (ex is JsonException || ex is IOException || ex is UnauthorizedAccessException ||
                                       ex is System.Security.Cryptography.CryptographicException)
            {
                return null;
            }
        }

        public void SaveHklm<T>(string key, T value) where T : class, new()
        {
            registryOperations.EnsureKeyCreated(Constants.LocalStorage.CurrentRegistryRoot);
            registryOperations.WriteStringToHKLM(Constants.LocalStorage.CurrentRegistryRoot, key,
                JsonConvert.SerializeObject(value));
        }

        public void SaveFile<T>(string filename, T value, bool encrypt) where T : class, new()
        {
            var folder = Path.GetDirectoryName(filename);
            if (!string.IsNullOrEmpty(folder) && !fileOperations.DirectoryExists(folder)) fileOperations.CreateDirectory(folder);

            if (encrypt)
            {
                fileOperations.WriteAllBytes(filename, dataProtectionProvider.Encrypt(value), FileAttempts, FileAttemptDelay);
            }
            else
            {
                fileOperations.WriteAllText(filename, JsonConvert.SerializeObject(value, Formatting.Indented), FileAttempts,
                    FileAttemptDelay);
            }
        }
    }
}
