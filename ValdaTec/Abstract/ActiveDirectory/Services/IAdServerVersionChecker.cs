/*
 * Declares a single parameterless check that returns an AdServerVersionCheckResult.
 */
using ValdaTec.Models.ActiveDirectory;

namespace ValdaTec.Abstract.ActiveDirectory.Services
{
    public interface IAdServerVersionChecker
    {
        AdServerVersionCheckResult CheckServerVersions();
    }
}
