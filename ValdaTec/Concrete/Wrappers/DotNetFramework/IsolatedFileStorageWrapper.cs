/*
 * Forwards directory and file calls to a single IsolatedStorageFile store handed in by the caller;
 * Dispose disposes that store, so the wrapper should not be used afterwards. Names are paths
 * relative to the store's root, and the Stream results are isolated-storage file streams that the
 * caller must dispose.
 */
using System.IO;
using System.IO.IsolatedStorage;
using ValdaTec.Abstract.DotNetFramework;

namespace ValdaTec.Concrete.Wrappers.DotNetFramework
{
    /// <summary>
    /// Wraps <see cref="System.IO.IsolatedStorage.IsolatedStorageFile"/>.
    /// </summary>
    public class IsolatedFileStorageWrapper : IIsolatedFileStorage
    {
        /// <summary>
        /// Store that every call acts on; it is disposed together with the wrapper.
        /// </summary>
        private readonly System.IO.IsolatedStorage.IsolatedStorageFile innerStorage;

        /// <summary>
        /// Creates wrapper for supplied instance of <see cref="System.IO.IsolatedStorage.IsolatedStorageFile"/>.
        /// </summary>
        public IsolatedFileStorageWrapper(System.IO.IsolatedStorage.IsolatedStorageFile innerStorage)
        {
            this.innerStorage = innerStorage;
        }

        public void Dispose()
        {
            innerStorage.Dispose();
        }

        public bool DirectoryExists(string name)
        {
            return innerStorage.DirectoryExists(name);
        }

        public void CreateDirectory(string name)
        {
            innerStorage.CreateDirectory(name);
        }

        public void DeleteDirectory(string name)
        {
            innerStorage.DeleteDirectory(name);
        }

        public bool FileExists(string name)
        {
            return innerStorage.FileExists(name);
        }

        /// <summary>
        /// CreateFile overwrites an existing file of the same name; OpenFile lets the caller choose
        /// the mode and access instead.
        /// </summary>
        public Stream CreateFile(string name)
        {
            return innerStorage.CreateFile(name);
        }

        public Stream OpenFile(string name, FileMode fileMode, FileAccess fileAccess)
        {
            return innerStorage.OpenFile(name, fileMode, fileAccess);
        }

        public void DeleteFile(string name)
        {
            innerStorage.DeleteFile(name);
        }

        /// <summary>
        /// Patterns may use * and ? wildcards, and the results are bare names, not full paths.
        /// </summary>
        public string[] GetDirectoryNames(string searchPattern)
        {
            return innerStorage.GetDirectoryNames(searchPattern);
        }

        public string[] GetFileNames(string searchPattern)
        {
            return innerStorage.GetFileNames(searchPattern);
        }

        public IsolatedStorageFileStream DummyCreateFile()
        {
            return innerStorage.CreateFile("7C9C8EE8-8944-4337-933E-EA9B18AA7132");
        }
    }
}
