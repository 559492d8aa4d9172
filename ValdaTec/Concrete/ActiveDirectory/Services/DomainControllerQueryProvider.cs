using System.DirectoryServices;

using ValdaTec.Abstract;
using ValdaTec.Abstract.ActiveDirectory.Services;
using ValdaTec.Abstract.DataStorage;
using ValdaTec.Abstract.DataStorage.Local;
using ValdaTec.Models.Ldap.Filters;

namespace ValdaTec.Concrete.ActiveDirectory.Services
{
    public class DomainControllerQueryProvider : IDomainControllerQueryProvider
    {
        private readonly IDataCache dataCache;
        private readonly IDataCachingPolicy cachingPolicy;
        private readonly IResilientActionExecutor resilientActionExecutor;

        public DomainControllerQueryProvider(IDataCache dataCache, IDataCachingPolicy cachingPolicy, IResilientActionExecutor resilientActionExecutor)
        {
            this.dataCache = dataCache;
            this.cachingPolicy = cachingPolicy;
            this.resilientActionExecutor = resilientActionExecutor;
        }

        /// <summary>
        /// Checks if the given DNS host name points to a read-only domain controller (RODC).
        /// </summary>
        /// <param name="dnsHostName">
        /// DNS host name to validate.
        /// </param>
        /// <returns>
        /// True, if the DNS host name points to a read-only domain controller; false otherwise.
        /// </returns>
        public bool IsHostReadOnlyDomainController(string dnsHostName)
        {
            // Being resilient about this type of interaction.
            string policyKey = "WAIT_AND_RETRY_IF_RETRYABLE";
            // For example, "DomainControllerQueryProvider.IsHostReadOnlyDomainController".
            string traceContext = $"{this.GetType().Name}.{nameof(this.IsHostReadOnlyDomainController)}";

            // The retry policy wraps the cache lookup, so a cache hit makes no directory call and
            // only a miss can be retried. Results are cached per host name under the
            // IsDomainControllerReadOnly policy.
            return this.resilientActionExecutor
                .Execute(policyKey, traceContext, () =>
                    this.dataCache.GetItemInsertIfMiss(
                        $"is-host-an-rodc-{dnsHostName}",
                        () => IsHostReadOnlyDomainControllerInternal(dnsHostName),
                        this.cachingPolicy.IsDomainControllerReadOnly
                    )
                );
        }


        #region Private endpoints

        /// <summary>
        /// Runs the actual interaction to determine if a given host name is a read-only DC.
        /// </summary>
        /// <param name="dnsHostName">
        /// DNS host name to validate.
        /// </param>
        /// <returns>
        /// True, if the DNS host name points to a read-only domain controller; false otherwise.
        /// </returns>
        private static bool IsHostReadOnlyDomainControllerInternal(string dnsHostName)
        {
            // The naming context has no cache of its own and is read again on every cache miss.
            string namingContext = GetDefaultNamingContext();

            return IsDomainControllerReadOnly(dnsHostName, namingContext);
        }

        /// <summary>
        /// Gets the default naming context for the domain the handler is executing in.
        /// </summary>
        /// <returns>
        /// RootDSE default naming context for the handler's current domain.
        /// </returns>
        private static string GetDefaultNamingContext()
        {
            // Retrieving RODC status with bind here, because LDAP connection may have 
            // (and has, in testing) hit a read-only server, not allowed in practice to
            // querying/modifying computer objects for this library
            using (DirectoryEntry rootDirectoryEntry = new DirectoryEntry("LDAP://rootDSE"))
            {
                // Loads only this attribute rather than the whole rootDSE property set.
                rootDirectoryEntry.RefreshCache(new string[] { "defaultNamingContext" });
                // If the attribute is missing, Value is null and this throws. The exception
                // propagates to the resilient executor.
                return rootDirectoryEntry.Properties["defaultNamingContext"].Value.ToString();
            }
        }

        /// <summary>
        /// Gets a value indicating whether the given host name is a read-only domain controller (RODC) in the current domain.
        /// </summary>
        /// <param name="dnsHostName">
        /// DNS host name to determine status for.
        /// </param>
        /// <param name="namingContext">
        /// Active naming context to query the LDAP directory against.
        /// </param>
        /// <returns>
        /// True if the DNS host name is a read-only domain controller in the domain, False otherwise.
        /// </returns>
        private static bool IsDomainControllerReadOnly(string dnsHostName, string namingContext)
        {
            // Only objects under the Domain Controllers OU are searched, so a controller account
            // placed elsewhere reports false.
            using (DirectoryEntry domainEntry = new DirectoryEntry($"LDAP://OU=Domain Controllers,{namingContext}"))
            using (DirectorySearcher searcher = new DirectorySearcher(domainEntry))
            {
                searcher.SearchScope = SearchScope.Subtree;
                searcher.Filter = BuildFilterQuery(dnsHostName);
                // An unknown host name yields no match and therefore false, not an exception.
                return searcher.FindOne() != null;
            }
        }

        /// <summary>
        /// Builds the filter query.
        /// </summary>
        /// <returns>The filter query.</returns>
        /// <param name="dnsHostName">Dns host name.</param>
        public static string BuildFilterQuery(string dnsHostName)
        {
            // Public so the same filter can be built without running a search. All three criteria
            // must match, because they are joined with And.
            LdapFilterBuilder builder = new LdapFilterBuilder();

            builder.UsingOperator(LdapFilterExpressionOperator.And)
                .AddCriterion("objectCategory", LdapFilterCriterionOperator.Equal, "computer")
                .AddCriterion("dNSHostName", LdapFilterCriterionOperator.Equal, dnsHostName)
                .AddCriterion("primaryGroupID", LdapFilterCriterionOperator.Equal, 521);

            return builder.Build();
        }

        #endregion
    }
}
