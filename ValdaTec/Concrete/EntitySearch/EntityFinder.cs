/*
 * Resolves a user, group, container or organizational unit in Active Directory from an identity
 * string and packs what it finds into an EntityLookUpResult. An identity that parses as a native
 * GUID is fetched directly by GUID; any other identity becomes an LDAP filter for a subtree search
 * from the domain's default naming context, and the first hit is kept. A miss is logged as a
 * warning and returns null, which the Does...Exist methods turn into false. Missing key attributes
 * are reported through a reporter session opened with Begin and closed with End, and they mark the
 * result incomplete instead of failing the lookup.
 */
using ValdaTec.Abstract;
using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Abstract.EntitySearch;
using ValdaTec.Models;
using ValdaTec.Models.ActiveDirectory;
using ValdaTec.Models.EntitySearch;
using ValdaTec.Models.Ldap;
using ValdaTec.Models.Ldap.Filters;
using LdapFilterExpressionOperator = ValdaTec.Models.Ldap.Filters.LdapFilterExpressionOperator;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Threading;

namespace ValdaTec.Concrete.EntitySearch
{
    public class EntityFinder : IEntityFinder
    {
        private readonly ILoggerService loggerService;
        private readonly IAdDataAccessProvider adDataAccessProvider;
        /// <summary>
        /// Invoked once per lookup, so each call gets a fresh reporter for its own Begin/End
        /// session.
        /// </summary>
        private readonly Func<IAdAccessIssueStatusReporter> adAccessIssueStatusReporterFactory;

        public EntityFinder(
            ILoggerService loggerService,
            IAdDataAccessProvider adDataAccessProvider,
            Func<IAdAccessIssueStatusReporter> adAccessIssueStatusReporterFactory)
        {
            this.loggerService = loggerService;
            this.adDataAccessProvider = adDataAccessProvider;
            this.adAccessIssueStatusReporterFactory = adAccessIssueStatusReporterFactory;
        }

        /// <summary>
        /// The identity may be a GUID string, a sAMAccountName or a userPrincipalName; the other
        /// overloads in this class pass null for domain.
        /// </summary>
        public EntityLookUpResult LookupUser(string domain, string identity, bool includeResultantPso = false)
        {
            // msDS-ResultantPSO is requested only when asked for, so ResultantPso stays null in
            // the result otherwise.
            List<string> attributes = new List<string>(new string[] { "objectGUID", "cn", "sAMAccountName", "userPrincipalName" });
            if (includeResultantPso)
                attributes.Add("msDS-ResultantPSO");

            // The GUID path skips the objectCategory=person check, so a GUID of any object type
            // returns that object.
            Guid? idAsNativeGuid = Utilities.TryParseIdentityAsNativeGuid(identity);
            LdapDirectoryObject user;
            if (idAsNativeGuid.HasValue)
                user = adDataAccessProvider.GetObjectByGuid(domain, idAsNativeGuid.Value, attributes);
            else
            {
                // For identity "jdoe" the filter means objectCategory=person AND
                // (sAMAccountName=jdoe OR userPrincipalName=jdoe), so one string matches either
                // naming form.
                var filterBuilder = new LdapFilterBuilder();
                filterBuilder
                    .UsingOperator(LdapFilterExpressionOperator.And)
                    .AddCriterion("objectCategory", LdapFilterCriterionOperator.Equal, "person")
                    .AddExpression(eb =>
                    {
                        eb.UsingOperator(LdapFilterExpressionOperator.Or)
                            .AddCriterion("sAMAccountName", LdapFilterCriterionOperator.Equal, identity)
                            .AddCriterion("userPrincipalName", LdapFilterCriterionOperator.Equal, identity);
                    });

                string domainNamingContextBase = adDataAccessProvider.GetDomainNamingContexts(domain).DefaultNamingContext;

                // FirstOrDefault keeps only the first object the search returns when several
                // match, and gives null when none match.
                user = adDataAccessProvider.Search(
                    domainNamingContextBase,
                    SearchScope.Subtree,
                    filterBuilder.Build(),
                    attributes,
                    CancellationToken.None
                ).FirstOrDefault();
            }

            if (user == null)
            {
                loggerService.Warn(
                    LogEventCategory.EntityEnumeration,
                    LogEventFunctionalArea.PolicyEnforcement,
                    $"Unable to find user {identity}. See log for details."
                );

                // Callers treat null as "not found"; DoesUserExist depends on this.
                return null;
            }

            bool wasIncomplete = false;
            string userNativeGuid;
            string userSamAccountName;
            // The finally block guarantees End runs even if reading or converting an attribute
            // throws, so the reporter session is always closed.
            var adAccessIssueStatusReporter = adAccessIssueStatusReporterFactory();
            adAccessIssueStatusReporter.Begin(AdAccessSource.EntityFinder);
            try
            {
                // The null-conditionals turn an absent attribute or value into null, which the
                // whitespace checks below then catch.
                userNativeGuid = user.Attributes["objectGUID"]?.Value?.AsNativeGuid();
                userSamAccountName = user.Attributes["sAMAccountName"]?.Value?.AsString();

                // Both checks always run, so an object missing both attributes is reported twice
                // and still returned, flagged as incomplete.
                if (string.IsNullOrWhiteSpace(userNativeGuid))
                {
                    adAccessIssueStatusReporter.ReportSkippedObject(user, "objectGUID");
                    wasIncomplete = true;
                }

                if (string.IsNullOrWhiteSpace(userSamAccountName))
                {
                    adAccessIssueStatusReporter.ReportSkippedObject(user, "sAMAccountName");
                    wasIncomplete = true;
                }
            }
            finally
            {
                adAccessIssueStatusReporter.End();
            }

            // userPrincipalName, cn and msDS-ResultantPSO are read outside the reporter session,
            // so if any is missing the field is null and the result is not flagged as incomplete.
            return new EntityLookUpResult
            {
                IsIncomplete = wasIncomplete,
                SearchedIdentity = identity,
                DistinguishedName = user.DistinguishedName,
                NativeGuid = userNativeGuid,
                SamAccountName = userSamAccountName,
                UserPrincipalName = user.Attributes["userPrincipalName"]?.Value?.AsString(),
                Name = user.Attributes["cn"]?.Value?.AsString(),
                ResultantPso = user.Attributes["msDS-ResultantPSO"]?.Value?.AsString()
            };
        }

        public EntityLookUpResult LookupUser(string identity, bool includeResultantPso = false)
        {
            return LookupUser(null, identity, includeResultantPso);
        }

        /// <summary>
        /// Returns true for any found user, including one whose result is flagged incomplete.
        /// </summary>
        public bool DoesUserExist(string identity)
        {
            return LookupUser(null, identity, false) != null;
        }

        public EntityLookUpResult LookupContainerOrOrganizationalUnit(string identity)
        {
            // Matches objects whose objectCategory is either container or organizationalUnit.
            return LookupGroupOrContainerOrOrganizationalUnit(new string[] { "container", "organizationalUnit" }, null, identity);
        }

        public bool DoesContainerOrOrganizationalUnitExist(string identity)
        {
            return LookupContainerOrOrganizationalUnit(identity) != null;
        }

        public EntityLookUpResult LookupGroup(string identity)
        {
            return LookupGroupOrContainerOrOrganizationalUnit(new string[] { "group" }, null, identity);
        }

        public bool DoesGroupExist(string identity)
        {
            return LookupGroup(identity) != null;
        }

        /// <summary>
        /// The domain is passed straight to the data provider; every caller in this class passes
        /// null.
        /// </summary>
        private EntityLookUpResult LookupGroupOrContainerOrOrganizationalUnit(IEnumerable<string> objectCategories, string domain, string identity)
        {
            Guid? idAsNativeGuid = Utilities.TryParseIdentityAsNativeGuid(identity);
            LdapDirectoryObject container;
            if (idAsNativeGuid.HasValue)
                container = adDataAccessProvider.GetObjectByGuid(domain, idAsNativeGuid.Value, new string[] { "sAMAccountName", "cn", "objectGUID" });
            else
            {
                // For containers with identity "Sales" the filter means (objectCategory=container
                // OR objectCategory=organizationalUnit) AND cn=Sales. Matching uses cn only, so a
                // group is not found here by its sAMAccountName.
                var filterBuilder = new LdapFilterBuilder();
                filterBuilder.UsingOperator(LdapFilterExpressionOperator.And)
                    .AddExpression(eb =>
                    {
                        eb.UsingOperator(LdapFilterExpressionOperator.Or);
                        foreach (string cat in objectCategories)
                            eb.AddCriterion("objectCategory", LdapFilterCriterionOperator.Equal, cat);
                    })
                    .AddCriterion("cn", LdapFilterCriterionOperator.Equal, identity);

                string domainNamingContextBase = adDataAccessProvider.GetDomainNamingContexts(domain).DefaultNamingContext;

                container = adDataAccessProvider.Search(
                    domainNamingContextBase,
                    SearchScope.Subtree,
                    filterBuilder.Build(),
                    new string[] { "sAMAccountName", "cn", "objectGUID" },
                    CancellationToken.None
                ).FirstOrDefault();
            }

            if (container == null)
            {
                loggerService.Warn(
                    LogEventCategory.EntityEnumeration,
                    LogEventFunctionalArea.PolicyEnforcement,
                    $"Unable to find {string.Join(",", objectCategories)} {identity}. See log for details."
                );

                return null;
            }

            string containerName = container.Attributes["cn"]?.Value?.AsString();
            // If cn is missing, the name falls back to the searched identity so the result always
            // has a Name.
            if (string.IsNullOrWhiteSpace(containerName))
                containerName = identity;
            // sAMAccountName is not checked here, so when it is null the result is still not
            // flagged as incomplete; containers and organizational units normally lack this
            // attribute.
            string containerSamAccountName = container.Attributes["sAMAccountName"]?.Value?.AsString();

            bool wasIncomplete = false;
            string containerNativeGuid;
            var adAccessIssueStatusReporter = adAccessIssueStatusReporterFactory();
            adAccessIssueStatusReporter.Begin(AdAccessSource.EntityFinder);
            try
            {
                containerNativeGuid = container.Attributes["objectGUID"]?.Value?.AsNativeGuid();
                // Only a missing objectGUID makes a group or container result incomplete.
                if (string.IsNullOrWhiteSpace(containerNativeGuid))
                {
                    adAccessIssueStatusReporter.ReportSkippedObject(container, "objectGUID");
                    wasIncomplete = true;
                }
            }
            finally
            {
                adAccessIssueStatusReporter.End();
            }

            // UserPrincipalName and ResultantPso are left unset for groups, containers and
            // organizational units.
            return new EntityLookUpResult
            {
                IsIncomplete = wasIncomplete,
                SearchedIdentity = identity,
                DistinguishedName = container.DistinguishedName,
                NativeGuid = containerNativeGuid,
                SamAccountName = containerSamAccountName,
                Name = containerName
            };
        }
    }
}
