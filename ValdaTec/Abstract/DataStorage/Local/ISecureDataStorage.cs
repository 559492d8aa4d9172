/*
 * Holds named records of class values; ReadData and WriteData take an optional byte-array key that
 * defaults to null.
 */
using System.Collections.Generic;

namespace ValdaTec.Abstract.DataStorage.Local
{
    public interface ISecureDataStorage
    {
        bool Remove(string name);
        bool Exists(string name);
        /// <summary>
        /// FindRecords matches on a base name.
        /// </summary>
        IEnumerable<string> FindRecords(string baseName);
        T ReadData<T>(string name, byte[] key = null) where T : class, new();
        void WriteData<T>(string name, T data, byte[] key = null) where T : class, new();
        bool ClearStorage(string path);
    }
}
