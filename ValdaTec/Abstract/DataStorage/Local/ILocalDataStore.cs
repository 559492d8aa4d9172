/*
 * Exposes a StoreRoot string and file and directory calls that take names, alongside a credential
 * presence check and clean-up.
 */
using System.IO;

namespace ValdaTec.Abstract.DataStorage.Local
{
    public interface ILocalDataStore
    {
        string StoreRoot { get; }

        bool DirectoryExists(string name);
        void CreateDirectory(string name);
        void DeleteDirectory(string name, bool recurse);

        bool FileExists(string name);
        Stream OpenFile(string name, FileMode fileMode, FileAccess fileAccess);
        void DeleteFile(string name);

        /// <summary>searchPattern has ? = single char, * = 0-to-many chars, ** recursive</summary>
        string[] GetDirectoryNames(string searchPattern);
        string[] GetFileNames(string searchPattern);
        /// <summary>
        /// Takes a base name rather than a search pattern.
        /// </summary>
        string[] GetAllFileNames(string baseName);

        bool HasAtLeastOneUserCredential();
        void CleanUp();
        /// <summary>
        /// ClearDataStore takes a path and reports a bool, unlike the void CleanUp.
        /// </summary>
        bool ClearDataStore(string path);
    }
}
