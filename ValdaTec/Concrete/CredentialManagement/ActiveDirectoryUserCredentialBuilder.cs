using System;
using System.Linq;
using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Abstract.CredentialManagement;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Abstract.EntitySearch;
using ValdaTec.Models.DataStorage.ActiveDirectory;

namespace ValdaTec.Concrete.CredentialManagement
{
    /// <summary>
    /// Builds a credential record (identity part) for a user found by sAMAccountName, UPN or native GUID.
    /// </summary>
    public class ActiveDirectoryUserCredentialBuilder : IActiveDirectoryUserCredentialBuilder
    {
        private static readonly string[] UserAttributes =
        {
            "objectGUID", "sAMAccountName", "userPrincipalName", "cn", "givenName", "sn", "displayName", "mail", "proxyAddresses"
        };

        private readonly IEntityFinder entityFinder;
        private readonly IAdDataAccessProvider adDataAccessProvider;
        private readonly IDateTimeProvider dateTimeProvider;

        public ActiveDirectoryUserCredentialBuilder(IEntityFinder entityFinder, IAdDataAccessProvider adDataAccessProvider, IDateTimeProvider dateTimeProvider)
        {
            this.entityFinder = entityFinder;
            this.adDataAccessProvider = adDataAccessProvider;
            this.dateTimeProvider = dateTimeProvider;
        }

        public ActiveDirectoryUserCredentials BuildBySamAccountNameUpnOrNativeGuid(string identity, IAdAccessIssueStatusReporter ldapObjectSkipper)
        {
            if (string.IsNullOrWhiteSpace(identity))
            {
                return null;
            }

            var lookup = entityFinder.LookupUser(identity, false);
            if (lookup == null || string.IsNullOrWhiteSpace(lookup.NativeGuid))
            {
                return null;
            }

            return BuildByNativeGuid(null, lookup.NativeGuid, ldapObjectSkipper);
        }

        public ActiveDirectoryUserCredentials BuildByNativeGuid(string domainName, string nativeGuid, IAdAccessIssueStatusReporter ldapObjectSkipper)
        {
            var user = adDataAccessProvider.GetObjectByNativeGuid(domainName, nativeGuid, UserAttributes);
            if (user == null)
            {
                return null;
            }

            var objectGuid = user.Attributes["objectGUID"]?.Value?.AsGuid();
            var samAccountName = user.Attributes["sAMAccountName"]?.Value?.AsString();
            if (!objectGuid.HasValue || string.IsNullOrWhiteSpace(samAccountName))
            {
                ldapObjectSkipper?.ReportSkippedObject(user, objectGuid.HasValue ? "sAMAccountName" : "objectGUID");
                return null;
            }

            var firstName = user.Attributes["givenName"]?.Value?.AsString();
            var lastName = user.Attributes["sn"]?.Value?.AsString();
            var displayName = user.Attributes["displayName"]?.Value?.AsString();
            var fullName = !string.IsNullOrWhiteSpace(displayName)
                ? displayName
                : string.Join(" ", new[] { firstName, lastName }.Where(x => !string.IsNullOrWhiteSpace(x)));

            return new ActiveDirectoryUserCredentials
            {
                Timestamp = dateTimeProvider.Now,
                AccountName = samAccountName,
                FullName = string.IsNullOrWhiteSpace(fullName) ? user.Attributes["cn"]?.Value?.AsString() : fullName,
                FirstName = firstName,
                LastName = lastName,
                ObjectGuid = objectGuid.Value,
                NativeGuid = nativeGuid,
                UserPrincipalName = user.Attributes["userPrincipalName"]?.Value?.AsString(),
                EmailAddresses = user.CollectEmailAddresses()
            };
        }
    }
}
