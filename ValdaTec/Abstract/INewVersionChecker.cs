/*
 * Declares a single yes-or-no check for a newer version.
 */
namespace ValdaTec.Abstract
{
    public interface INewVersionChecker
    {
        bool IsNewerVersionAvailable();
    }
}
