namespace ValdaTec.Models
{
    /// <summary>
    /// Windows password policy settings of a domain (Default Domain Policy) or of a fine-grained password policy (PSO).
    /// Ages are in days.
    /// </summary>
    public class WindowsDomainPasswordPolicySettings
    {
        public WindowsDomainPasswordPolicySettings()
        {
        }

        public WindowsDomainPasswordPolicySettings(string policyName, int? passwordHistoryLength, int? minimumPasswordAge, int? maximumPasswordAge, int? minimumPasswordLength, bool complexityRequirementsEnabled)
        {
            PolicyName = policyName;
            PasswordHistoryLength = passwordHistoryLength;
            MaximumPasswordAge = maximumPasswordAge;
            MinimumPasswordAge = minimumPasswordAge;
            MinimumPasswordLength = minimumPasswordLength;
            ComplexityRequirementsEnabled = complexityRequirementsEnabled;
        }

        public string PolicyName { get; set; }

        public int? PasswordHistoryLength { get; set; }

        public int? MaximumPasswordAge { get; set; }

        public int? MinimumPasswordAge { get; set; }

        public int? MinimumPasswordLength { get; set; }

        public bool ComplexityRequirementsEnabled { get; set; }
    }
}
