/*
 * Declares three conversions from one domain name string: to its DNS name, its NetBIOS name and
 * its naming context.
 */
namespace ValdaTec.Abstract
{
    public interface IDomainNameConverter
    {
        string GetDnsNameFromDomainName(string domainName);
        string GetNetBiosNameFromDomainName(string domainName);
        string GetNamingContextFromDomainName(string domainName);
    }
}
