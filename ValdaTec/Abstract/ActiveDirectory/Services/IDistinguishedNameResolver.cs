/*
 * Declares three ways to build a distinguished name from path parts: by default, with an explicit
 * naming context, or with a domain name.
 */
using ValdaTec.Models.ActiveDirectory;

namespace ValdaTec.Abstract.ActiveDirectory.Services
{
    public interface IDistinguishedNameResolver
    {
        string Resolve(params string[] pathParts);

        string ResolveWithContext(string namingContext, params string[] pathParts);

        string ResolveWithDomainName(string domainName, params string[] pathParts);
    }
}
