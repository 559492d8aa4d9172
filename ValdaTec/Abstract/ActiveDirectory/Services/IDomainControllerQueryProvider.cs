/*
 * Declares a yes-or-no test of whether a DNS host name is a read-only domain controller.
 */
namespace ValdaTec.Abstract.ActiveDirectory.Services
{
    public interface IDomainControllerQueryProvider
    {
        bool IsHostReadOnlyDomainController(string dnsHostName);
    }
}
