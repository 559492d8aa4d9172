/*
 * Declares one call that returns the local host name as a string.
 */
namespace ValdaTec.Abstract.DotNetFramework
{
    public interface IDns
    {
        string GetLocalHostName();
    }
}
