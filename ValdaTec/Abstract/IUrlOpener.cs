/*
 * Declares opening a URL string and returning a bool.
 */
namespace ValdaTec.Abstract
{
    public interface IUrlOpener
    {
        bool OpenUrl(string url);
    }
}
