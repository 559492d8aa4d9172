/*
 * Declares compressing a directory into an archive file, with a flag for including the base
 * directory itself.
 */
namespace ValdaTec.Abstract
{
    public interface IZipArchiveProvider
    {
        void CompressDirectory(string directoryName, string archiveFilename, bool includeBaseDirectory);
    }
}
