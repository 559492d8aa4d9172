/*
 * Declares finding a domain controller host name, with domainName optional and defaulting to null.
 */
namespace ValdaTec.Abstract.ActiveDirectory.Services
{
    public interface IDomainControllerFinder
    {
        string FindFirstDomainController(string domainName = null);
    }
}
