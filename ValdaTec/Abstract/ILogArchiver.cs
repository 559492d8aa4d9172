/*
 * Declares archiving previous logs and purging overflow, with appName defaulting to null and
 * retainCount to 30.
 */
using ValdaTec.Models.Logging.Automation;

namespace ValdaTec.Abstract
{
    public interface ILogArchiver
    {
        void ArchivePreviousAndPurgeOverflow(string appName = null, int retainCount = 30);
    }
}
