/*
 * Maps a native GUID to a file name and back, and supplies the user path.
 */
namespace ValdaTec.Abstract.DataStorage.Local
{
    public interface IStorageFilenameGenerator
    {
        string GetPathForUser();
        string GetFilenameForUser(string nativeGuid);
        string GetNativeGuidFromFilename(string filename);
    }
}
