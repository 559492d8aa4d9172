/*
 * Declares checking whether an update is available and downloading it, each returning a bool.
 */
namespace ValdaTec.Abstract
{
    public interface IUpgradeProvider
    {
        bool IsUpdateAvailable();

        bool DownloadUpdate();
    }
}
