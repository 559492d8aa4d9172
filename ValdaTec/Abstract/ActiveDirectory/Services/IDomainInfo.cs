using System.Security.Principal;
using ValdaTec.Models;

namespace ValdaTec.Abstract.ActiveDirectory.Services
{
    // IMPORTANT! This class caches its values for efficiency. If the domain changes during the lifetime of this
    // object, those changes will not be shown. Create a new instance of this class to pick up the changes.
    public interface IDomainInfo
    {
        /// <summary>
        ///     Gets the default naming context.
        /// </summary>
        ILazyLoadedCachedValue<string> DefaultNamingContext { get; }

        /// <summary>
        ///     Gets the domain service account identifier (SID). This value is cached upon first retrieval.
        /// </summary>
        ILazyLoadedCachedValue<SecurityIdentifier> DomainSid { get; }

        /// <summary>
        ///     Gets the domain relative identifier (RID), e.g. "1234" as a string.
        /// </summary>
        ILazyLoadedCachedValue<string> DomainRid { get; }

        /// <summary>
        ///     Gets the AD domain name, e.g. "doman.net".
        /// </summary>
        ILazyLoadedCachedValue<string> DomainName { get; }
    }
}
