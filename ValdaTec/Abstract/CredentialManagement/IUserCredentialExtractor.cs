/*
 * Declares extracting an ExtractedUserCredential for a user DN, either with no host list or from a
 * given sequence of domain controller names.
 */
using System.Collections.Generic;
using ValdaTec.Models;

namespace ValdaTec.Abstract.CredentialManagement
{
    public interface IUserCredentialExtractor
    {
        ExtractedUserCredential ExtractCredentialFromSelf(string userDn);

        ExtractedUserCredential ExtractCredentialFrom(string userDn, IEnumerable<string> domainControllers);
    }
}
