using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Text;
using System.Threading;
using Org.BouncyCastle.Crypto.Digests;
using ValdaTec.Abstract;
using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Abstract.CredentialManagement;
using ValdaTec.Models;
using ValdaTec.Models.Ldap;

namespace ValdaTec.Concrete.CredentialManagement
{
    /// <summary>
    /// Reads the password the directory holds for a user (attribute userPassword) through the product's own LDAP
    /// access and derives the NTLM hash (MD4 of the UTF-16LE password). Values stored with a hashing scheme
    /// ("{SSHA}...") cannot be turned back into a password and yield no credential.
    /// </summary>
    public class UserCredentialExtractor : IUserCredentialExtractor
    {
        private const string PasswordAttribute = "userPassword";

        private readonly IAdDataAccessProvider adDataAccessProvider;
        private readonly ILoggerService logger;

        public UserCredentialExtractor(IAdDataAccessProvider adDataAccessProvider, ILoggerService logger)
        {
            this.adDataAccessProvider = adDataAccessProvider;
            this.logger = logger;
        }

        public ExtractedUserCredential ExtractCredentialFromSelf(string userDn)
        {
            if (string.IsNullOrWhiteSpace(userDn))
            {
                return null;
            }

            var record = adDataAccessProvider.GetObjectByDn(DistinguishedName.Create(userDn).ToString(), new[] { "sAMAccountName", PasswordAttribute });

            return BuildCredential(userDn, record);
        }

        public ExtractedUserCredential ExtractCredentialFrom(string userDn, IEnumerable<string> domainControllers)
        {
            if (string.IsNullOrWhiteSpace(userDn))
            {
                return null;
            }

            var dn = DistinguishedName.Create(userDn).ToString();

            foreach (var domainController in (domainControllers ?? Enumerable.Empty<string>()).Where(x => !string.IsNullOrWhiteSpace(x)))
            {
                try
                {
                    var record = adDataAccessProvider.SearchByExtendedDn(domainController, dn, SearchScope.Base, "(objectClass=*)",
                        new[] { "sAMAccountName", PasswordAttribute }, CancellationToken.None).FirstOrDefault();

                    var credential = BuildCredential(userDn, record);
                    if (credential != null)
                    {
                        return credential;
                    }
                }
                catch (Exception ex)
                {
                    logger.Debug(LogEventCategory.LDAP, LogEventFunctionalArea.CredentialManagement, $"Could not read the credential of {userDn} from {domainController}: {ex.Message}");
                }
            }

            return ExtractCredentialFromSelf(userDn);
        }

        private ExtractedUserCredential BuildCredential(string userDn, LdapDirectoryObject record)
        {
            var value = record?.Attributes[PasswordAttribute]?.Value?.AsString();
            if (string.IsNullOrEmpty(value))
            {
                return null;
            }

            if (value.StartsWith("{", StringComparison.Ordinal) && value.IndexOf('}') > 1)
            {
                logger.Debug(LogEventCategory.LDAP, LogEventFunctionalArea.CredentialManagement, $"The password of {userDn} is stored hashed; no credential can be extracted.");
                return null;
            }

            return new ExtractedUserCredential
            {
                UserName = record.Attributes["sAMAccountName"]?.Value?.AsString(),
                Password = value,
                NtlmHash = ComputeNtlmHash(value)
            };
        }

        private static byte[] ComputeNtlmHash(string password)
        {
            var input = Encoding.Unicode.GetBytes(password);
            var digest = new MD4Digest();
            digest.BlockUpdate(input, 0, input.Length);

            var output = new byte[digest.GetDigestSize()];
            digest.DoFinal(output, 0);
            return output;
        }
    }
}
