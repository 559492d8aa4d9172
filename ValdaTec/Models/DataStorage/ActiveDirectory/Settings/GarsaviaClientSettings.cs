namespace ValdaTec.Models.DataStorage.ActiveDirectory.Settings
{
    /// <summary>
    /// The part of the shared settings the client credential provider uses: which tiles LogonUI shows, and the
    /// password policy it describes to the user while changing a password.
    /// </summary>
    public class GarsaviaClientSettings
    {
        /// <summary>Hide Windows' own password tile while the Garsavia tile is shown.</summary>
        public bool DisableSystemPasswordCredentialProvider { get; set; }

        /// <summary>Hide the Garsavia tile.</summary>
        public bool DisableGarsaviaCredentialProvider { get; set; }

        public PasswordPolicySettings PasswordPolicy { get; set; } = new PasswordPolicySettings();

        public class PasswordPolicySettings
        {
            public bool FuzzyPasswordMatching { get; set; }

            public bool RootPasswordDetection { get; set; }

            /// <summary>Common (not only exposed) passwords are rejected.</summary>
            public bool RejectCommonPasswords { get; set; }

            public bool BlockUserName { get; set; }

            public bool BlockUserDisplayName { get; set; }

            public bool BlockUserEmail { get; set; }

            public bool PasswordSimilarityEnabled { get; set; }

            public bool CustomPasswordDictionaryEnabled { get; set; }
        }
    }
}
