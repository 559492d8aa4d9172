using System.Collections.Generic;
using System.IO;
using ValdaTec.Abstract.Crypto;
using ValdaTec.Abstract.DataStorage.Local;

namespace ValdaTec.Concrete.DataStorage.Local
{
    /// <summary>
    /// Records in the local data store, each protected with DPAPI for this machine; the optional key is used as
    /// DPAPI's secondary entropy, so a record can only be read back with the key it was written with.
    /// </summary>
    public class SecureDataStorage : ISecureDataStorage
    {
        private readonly ILocalDataStore dataStore;
        private readonly IDataProtectionProvider dataProtectionProvider;

        public SecureDataStorage(ILocalDataStore dataStore, IDataProtectionProvider dataProtectionProvider)
        {
            this.dataStore = dataStore;
            this.dataProtectionProvider = dataProtectionProvider;
        }

        public bool Remove(string name)
        {
            if (!dataStore.FileExists(name)) return false;

            dataStore.DeleteFile(name);
            return true;
        }

        public bool Exists(string name)
        {
            return dataStore.FileExists(name);
        }

        public IEnumerable<string> FindRecords(string baseName)
        {
            return dataStore.GetAllFileNames(baseName);
        }

        public T ReadData<T>(string name, byte[] key = null) where T : class, new()
        {
            if (!dataStore.FileExists(name)) return null;

            byte[] raw;
            using (var stream = dataStore.OpenFile(name, FileMode.Open, FileAccess.Read))
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                raw = memory.ToArray();
            }

            return raw.Length == 0 ? null : dataProtectionProvider.Decrypt<T>(raw, key);
        }

        public void WriteData<T>(string name, T data, byte[] key = null) where T : class, new()
        {
            var raw = dataProtectionProvider.Encrypt(data, key);
            using (var stream = dataStore.OpenFile(name, FileMode.Create, FileAccess.Write))
            {
                stream.Write(raw, 0, raw.Length);
            }
        }

        public bool ClearStorage(string path)
        {
            return dataStore.ClearDataStore(path);
        }
    }
}
