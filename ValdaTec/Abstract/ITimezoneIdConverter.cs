/*
 * Declares conversion between IANA time zone names and Windows time zone ids in both directions.
 */
namespace ValdaTec.Abstract
{
    public interface ITimezoneIdConverter
    {
        string GetWindowsId(string ianaName);
        string GetIanaName(string windowsId);
    }
}
