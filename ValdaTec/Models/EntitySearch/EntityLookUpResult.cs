namespace ValdaTec.Models.EntitySearch
{
    /// <summary>
    /// Result of looking up a user, group, container or organizational unit by its identity.
    /// </summary>
    public class EntityLookUpResult
    {
        /// <summary>True when the directory object was found but some of its data could not be read.</summary>
        public bool IsIncomplete { get; set; }

        public string SearchedIdentity { get; set; }

        public string DistinguishedName { get; set; }

        public string NativeGuid { get; set; }

        public string SamAccountName { get; set; }

        public string UserPrincipalName { get; set; }

        public string Name { get; set; }

        /// <summary>DN of the user's resultant fine-grained password policy (msDS-ResultantPSO), when requested.</summary>
        public string ResultantPso { get; set; }
    }
}
