/*
 * Loads and saves class values either under an HKLM key or in a file; only the file calls take an
 * encrypt or decrypt flag.
 */
namespace ValdaTec.Abstract.DataStorage.Local.Blob
{
    public interface ILocalBlobStorage
    {
        T LoadHklm<T>(string key) where T : class, new();
        T LoadFile<T>(string filename, bool decrypt) where T : class, new();

        void SaveHklm<T>(string key, T value) where T : class, new();
        void SaveFile<T>(string filename, T value, bool encrypt) where T : class, new();
    }
}
