using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ValdaTec.Abstract.DataStorage.Local;

namespace ValdaTec.Concrete.DataStorage.Local
{
    /// <summary>
    /// The product's local data store: a folder tree under a fixed root (%ProgramData%\Garsavia\Garsavia for Active
    /// Directory\S). Names are relative to the root and use '/' (or '\') as separator; user credential records live
    /// under "U".
    /// </summary>
    public class LocalDataStore : ILocalDataStore
    {
        private const string UserCredentialFolder = "U";
        private const string SkipMarkerName = ".skip";

        public LocalDataStore(string storeRoot)
        {
            if (string.IsNullOrWhiteSpace(storeRoot)) throw new ArgumentNullException(nameof(storeRoot));
            StoreRoot = Path.GetFullPath(storeRoot);
        }

        public string StoreRoot { get; }

        public bool DirectoryExists(string name)
        {
            return Directory.Exists(GetFullPath(name));
        }

        public void CreateDirectory(string name)
        {
            Directory.CreateDirectory(GetFullPath(name));
        }

        public void DeleteDirectory(string name, bool recurse)
        {
            Directory.Delete(GetFullPath(name), recurse);
        }

        public bool FileExists(string name)
        {
            return File.Exists(GetFullPath(name));
        }

        public Stream OpenFile(string name, FileMode fileMode, FileAccess fileAccess)
        {
            var fullPath = GetFullPath(name);
            if (fileMode != FileMode.Open && fileMode != FileMode.Truncate)
            {
                var folder = Path.GetDirectoryName(fullPath);
                if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            }

            var share = fileAccess == FileAccess.Read ? FileShare.Read : FileShare.None;
            return new FileStream(fullPath, fileMode, fileAccess, share);
        }

        public void DeleteFile(string name)
        {
            File.Delete(GetFullPath(name));
        }

        public string[] GetDirectoryNames(string searchPattern)
        {
            return Find(searchPattern, true);
        }

        public string[] GetFileNames(string searchPattern)
        {
            return Find(searchPattern, false);
        }

        /// <summary>All files below the folder <paramref name="baseName"/> (recursively), as store-relative names.</summary>
        public string[] GetAllFileNames(string baseName)
        {
            var folder = GetFullPath(baseName ?? string.Empty);
            if (!Directory.Exists(folder)) return new string[0];

            return Directory.GetFiles(folder, "*", SearchOption.AllDirectories)
                .Select(ToStoreName)
                .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        public bool HasAtLeastOneUserCredential()
        {
            var folder = GetFullPath(UserCredentialFolder);
            if (!Directory.Exists(folder)) return false;

            return Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
                .Any(file => !string.Equals(Path.GetFileName(file), SkipMarkerName, StringComparison.Ordinal));
        }

        /// <summary>Removes the empty folders left in the store (and the store root itself when nothing is left).</summary>
        public void CleanUp()
        {
            if (!Directory.Exists(StoreRoot)) return;

            RemoveEmptyFolders(StoreRoot);
            if (!Directory.EnumerateFileSystemEntries(StoreRoot).Any()) Directory.Delete(StoreRoot, false);
        }

        /// <summary>Deletes everything below the folder <paramref name="path"/>; true when it is gone.</summary>
        public bool ClearDataStore(string path)
        {
            var folder = GetFullPath(path ?? string.Empty);
            if (!Directory.Exists(folder)) return true;

            try
            {
                foreach (var file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
                {
                    File.SetAttributes(file, FileAttributes.Normal);
                    File.Delete(file);
                }

                foreach (var subFolder in Directory.GetDirectories(folder, "*", SearchOption.TopDirectoryOnly))
                {
                    Directory.Delete(subFolder, true);
                }

                return !Directory.EnumerateFileSystemEntries(folder).Any();
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }

        private static void RemoveEmptyFolders(string folder)
        {
            foreach (var subFolder in Directory.GetDirectories(folder))
            {
                RemoveEmptyFolders(subFolder);
                if (!Directory.EnumerateFileSystemEntries(subFolder).Any()) Directory.Delete(subFolder, false);
            }
        }

        private string GetFullPath(string name)
        {
            var relative = (name ?? string.Empty).Replace('\\', '/').Trim('/');
            var fullPath = Path.GetFullPath(Path.Combine(StoreRoot,
                relative.Replace('/', Path.DirectorySeparatorChar)));

            if (!(fullPath + Path.DirectorySeparatorChar).StartsWith(StoreRoot.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("The name refers to a location outside the data store: " + name, nameof(name));

            return fullPath;
        }

        private string ToStoreName(string fullPath)
        {
            return fullPath.Substring(StoreRoot.Length).TrimStart(Path.DirectorySeparatorChar, '/')
                .Replace(Path.DirectorySeparatorChar, '/');
        }

        /// <summary>
        /// Matches <paramref name="searchPattern"/> segment by segment: '?' is one character, '*' any number of
        /// characters within a name, and a "**" segment any number of folders.
        /// </summary>
        private string[] Find(string searchPattern, bool directories)
        {
            if (!Directory.Exists(StoreRoot)) return new string[0];

            var segments = (searchPattern ?? "*").Replace('\\', '/').Trim('/').Split(new[] {'/'}, StringSplitOptions.RemoveEmptyEntries);
            if (segments.Length == 0) return new string[0];

            var results = new List<string>();
            Match(StoreRoot, segments, 0, directories, results);
            return results.Select(ToStoreName).Distinct().OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray();
        }

        private static void Match(string folder, string[] segments, int index, bool directories, List<string> results)
        {
            var segment = segments[index];
            var isLast = index == segments.Length - 1;

            if (segment == "**")
            {
                if (isLast)
                {
                    results.AddRange(directories
                        ? Directory.GetDirectories(folder, "*", SearchOption.AllDirectories)
                        : Directory.GetFiles(folder, "*", SearchOption.AllDirectories));
                    return;
                }

                Match(folder, segments, index + 1, directories, results);
                foreach (var subFolder in Directory.GetDirectories(folder))
                {
                    Match(subFolder, segments, index, directories, results);
                }

                return;
            }

            var regex = new Regex("^" + Regex.Escape(segment).Replace("\\*", ".*").Replace("\\?", ".") + "$",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);

            if (isLast)
            {
                var candidates = directories ? Directory.GetDirectories(folder) : Directory.GetFiles(folder);
                results.AddRange(candidates.Where(x => regex.IsMatch(Path.GetFileName(x))));
                return;
            }

            foreach (var subFolder in Directory.GetDirectories(folder).Where(x => regex.IsMatch(Path.GetFileName(x))))
            {
                Match(subFolder, segments, index + 1, directories, results);
            }
        }
    }
}
