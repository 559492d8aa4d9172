/*
 * A disposable wrapper for isolated storage, with name-based file and directory calls; the pattern
 * note below covers directory lookups.
 */
using System;
using System.IO;

namespace ValdaTec.Abstract.DotNetFramework
{
    public interface IIsolatedFileStorage : IDisposable
    {
        bool DirectoryExists(string name);
        void CreateDirectory(string name);
        /// <summary>
        /// Unlike ILocalDataStore, deletion here takes no recurse flag.
        /// </summary>
        void DeleteDirectory(string name);

        bool FileExists(string name);
        Stream CreateFile(string name);
        Stream OpenFile(string name, FileMode fileMode, FileAccess fileAccess);
        void DeleteFile(string name);

        /// <summary>searchPattern has ? = single char, * = 0-to-many chars, ** recursive</summary>
        string[] GetDirectoryNames(string searchPattern);
        string[] GetFileNames(string searchPattern);
    }
}
