using ValdaTec.Models;

namespace ValdaTec.Abstract.ActiveDirectory.Services
{
    /// <summary>
    /// Information about the domain the local machine is joined to.
    /// </summary>
    public interface IJoinedDomainInfo
    {
        /// <summary>
        ///     Gets the DNS name of the domain the local machine is joined to, e.g. "domain.net". This value is cached upon first retrieval.
        /// </summary>
        ILazyLoadedCachedValue<string> JoinedDomainName { get; }
    }
}
