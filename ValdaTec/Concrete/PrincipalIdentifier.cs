using System;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Security.Principal;
using ValdaTec.Abstract;
using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Models;
using ValdaTec.Models.ActiveDirectory;
using ValdaTec.Models.DataStorage.ActiveDirectory;
using ValdaTec.Models.Ldap;
using ValdaTec.Models.Ldap.Filters;

namespace ValdaTec.Concrete
{
    public class PrincipalIdentifier : IPrincipalIdentifier
    {
        private readonly IAdDataAccessProvider adDataAccessProvider;
        public PrincipalIdentifier(IAdDataAccessProvider adDataAccessProvider )
        {
            this.adDataAccessProvider = adDataAccessProvider;
        }

        /// <summary>
        /// Returns a two-element array of domain and user name, or an empty array when the input
        /// cannot be split or resolved; callers test for Length == 2.
        /// </summary>
        public string[] SplitFqun(string fqun)
        {
            if (!string.IsNullOrWhiteSpace(fqun))
            {
                if (fqun.Contains("\\"))
                {
                    // Example: CORP\jdoe gives CORP and jdoe. Empty entries are dropped, so \jdoe
                    // yields one part and a\b\c yields three, and both fall through to the @
                    // check.
                    string[] parts = fqun.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length == 2)
                    {
                        return parts;
                    }
                }

                if (fqun.Contains("@"))
                {
                    string[] parts = fqun.Split(new[] { '@' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length == 2)
                    {
                        DomainAttributes domainAttributes = adDataAccessProvider.GetDomainAttributes(parts[1]);
                        if (domainAttributes != null)
                        {
                            LdapFilterBuilder builder=new LdapFilterBuilder();
                            string filter = builder
                                .UsingOperator(LdapFilterExpressionOperator.And)
                                .AddCriterion("userPrincipalName", LdapFilterCriterionOperator.Equal, fqun)
                                .Build();
                                
                            var namingContext = domainAttributes.DefaultNamingContext;
                            var results = adDataAccessProvider.Search(namingContext, SearchScope.Subtree, filter,
                                new[] { "sAMAccountName" }, System.Threading.CancellationToken.None);
                            // The first match wins. The result pairs the domain's NetBIOS name
                            // with the account's sAMAccountName, so a UPN ends up in the same
                            // shape as the backslash form.
                            if (results.Any())
                            {
                                string firstPart = domainAttributes.DomainNetBiosName;
                                string lastPart = results[0].Attributes["sAMAccountName"].Value.AsString();
                                return new []{firstPart,lastPart};
                            }
                            
                        }
                    }
                }
            }
            
            return new string[0];
        }

        public string GetUserNameFromFqun(string fqun)
        {
            var splitFqun = SplitFqun(fqun);
            if (splitFqun.Length == 2)
            {
                return splitFqun[1];
            }

            // Input that cannot be split is returned unchanged, so a bare user name passes
            // through.
            return fqun;
        }

        public string GetUserNameFromSid(string sid)
        {
            if (string.IsNullOrWhiteSpace(sid)) throw new ArgumentNullException(nameof(sid));
            
            var fqun = new SecurityIdentifier(sid).Translate(typeof(NTAccount)).ToString();
            return GetUserNameFromFqun(fqun);
        }

        public string GetFqunFromSid(string sid)
        {
            if (string.IsNullOrWhiteSpace(sid)) throw new ArgumentNullException(nameof(sid));

            return new SecurityIdentifier(sid).Translate(typeof(NTAccount)).ToString();
        }

        public bool IsLocalUser(string fqun)
        {
            // Looks up the whole input as a sAMAccountName in the local machine's account store;
            // both the context and the principal are disposed.
            using (PrincipalContext localContext = new PrincipalContext(ContextType.Machine))
            using (UserPrincipal user = UserPrincipal.FindByIdentity(localContext,IdentityType.SamAccountName,fqun))
            {
                return user != null;
            }
        }
    }
}
