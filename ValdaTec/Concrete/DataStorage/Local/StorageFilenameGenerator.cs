using System;
using ValdaTec.Abstract.DataStorage.Local;

namespace ValdaTec.Concrete.DataStorage.Local
{
    /// <summary>
    /// Names of user credential records in the local data store: "U/" + six folders made of the first twelve
    /// characters of the file name + the file name, which is the user's native GUID inverted to hex.
    /// </summary>
    public class StorageFilenameGenerator : IStorageFilenameGenerator
    {
        private const string UserFolder = "U";
        private const int FolderLevels = 6;

        public string GetPathForUser()
        {
            return UserFolder;
        }

        public string GetFilenameForUser(string nativeGuid)
        {
            if (string.IsNullOrWhiteSpace(nativeGuid)) throw new ArgumentNullException(nameof(nativeGuid));

            var filename = Utilities.InvertStringToHex(nativeGuid.ToLowerInvariant());
            var path = UserFolder;
            for (var i = 0; i < FolderLevels; i++)
            {
                path += "/" + filename.Substring(i * 2, 2);
            }

            return path + "/" + filename;
        }

        public string GetNativeGuidFromFilename(string filename)
        {
            if (string.IsNullOrWhiteSpace(filename)) return null;

            var name = filename.Replace('\\', '/');
            name = name.Substring(name.LastIndexOf('/') + 1);
            return Utilities.InvertStringFromHex(name);
        }
    }
}
