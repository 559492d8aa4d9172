/*
 * Zips a whole directory into one archive with optimal compression; includeBaseDirectory decides
 * whether entries sit under the folder's own name or at the archive root.
 */
namespace ValdaTec.Concrete
{
    using System.IO.Compression;

    using ValdaTec.Abstract;

    /// <inheritdoc />
    public class ZipArchiveProvider: IZipArchiveProvider
    {
        /// <inheritdoc />
        public void CompressDirectory(string directoryName, string archiveFilename, bool includeBaseDirectory)
        {
            ZipFile.CreateFromDirectory(
                directoryName, 
                archiveFilename, 
                CompressionLevel.Optimal, 
                includeBaseDirectory);
        }
    }
}
