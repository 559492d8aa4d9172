/*
 * Flags a password that contains the user's own directory attributes: first or last name, account
 * name, user principal name, email addresses, or variants of them made by the injected generator.
 * InitializeAttributes must run first, because it builds the three variant lists that the checks
 * read and they stay null until then. Each async check scans one list with a case-insensitive
 * substring test. The first hit gives a Compromised result that merges the caller's match rules
 * with the variant's rules; no hit gives NotCompromised.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ValdaTec.Abstract.PolicyEnforcement;
using ValdaTec.Models;
using ValdaTec.Models.DataStorage.ActiveDirectory;
using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;
using ValdaTec.Models.GarsaviaApi;

namespace ValdaTec.Concrete.PolicyEnforcement
{
    public class UserProfileAttributeChecker : IUserProfileAttributeChecker
    {
        /// <summary>
        /// Consulted only while building the lists, and only when the policy turns on fuzzy
        /// password matching.
        /// </summary>
        private readonly ISourceVariantGenerator variantGenerator;

        /// <summary>
        /// Each list holds, in insertion order, the exact attribute values and their generated
        /// variants, deduplicated with PasswordVariant.Comparer; the order decides which variant a
        /// check reports first.
        /// </summary>
        private List<PasswordVariant> displayNameValues;
        private List<PasswordVariant> loginNameValues;
        private List<PasswordVariant> emailValues;

        public UserProfileAttributeChecker(ISourceVariantGenerator variantGenerator)
        {
            this.variantGenerator = variantGenerator;
        }
        
        /// <summary>
        /// Replaces all three lists on every call, so the instance answers only for the last user
        /// and policy passed in.
        /// </summary>
        public void InitializeAttributes(ActiveDirectoryUserCredentials userData, SelmeRioSharedSettingsV5.MonitoringPolicy policy)
        {
            InitializeDisplayNameValues(userData, policy);
            InitializeLoginNameValues(userData, policy);
            InitializeEmailAddressValues(userData, policy);
        }
        
        /// <summary>
        /// Task.Run moves the synchronous scan onto the thread pool; the three checks read separate
        /// lists and write no shared state, so they can run concurrently.
        /// </summary>
        public Task<CheckPasswordResult> CheckDisplayNameAsync(string passwordValue, PasswordCheckMatchType primaryRule, PasswordCheckMatchType[] rules)
        {
            return Task.Run(() => CheckForUserDisplayName(passwordValue, primaryRule, rules));
        }

        public Task<CheckPasswordResult> CheckUserNameAsync(string passwordValue, PasswordCheckMatchType primaryRule, PasswordCheckMatchType[] rules)
        {
            return Task.Run(() => CheckForUserLoginName(passwordValue, primaryRule, rules));
        }

        public Task<CheckPasswordResult> CheckEmailAsync(string passwordValue, PasswordCheckMatchType primaryRule, PasswordCheckMatchType[] rules)
        {
            return Task.Run(() => CheckForUserEmail(passwordValue, primaryRule, rules));
        }
        
        /// <summary>
        /// First and last names share one list, each added as an ExactMatch entry followed by its
        /// variants; where the comparer finds entries equal, Distinct keeps the earlier one, so an
        /// exact entry is kept over a later duplicate variant.
        /// </summary>
        private void InitializeDisplayNameValues(ActiveDirectoryUserCredentials userData, SelmeRioSharedSettingsV5.MonitoringPolicy policy)
        {
            this.displayNameValues = new List<PasswordVariant>();

            // Blank or whitespace names are skipped, so a user with neither name gets an empty
            // list and CheckDisplayNameAsync then always reports NotCompromised.
            if (!string.IsNullOrWhiteSpace(userData.FirstName))
            {
                var sourcePassword = userData.FirstName;
                
                // Add exact match
                this.displayNameValues.Add(new PasswordVariant(sourcePassword, PasswordCheckMatchType.ExactMatch));
                
                // Generate variants from source
                this.displayNameValues.AddRange(GenerateVariants(policy, sourcePassword));
            }
            
            if (!string.IsNullOrWhiteSpace(userData.LastName))
            {
                var sourcePassword = userData.LastName;
                
                // Add exact match
                this.displayNameValues.Add(new PasswordVariant(sourcePassword, PasswordCheckMatchType.ExactMatch));
                
                // Generate variants from source
                this.displayNameValues.AddRange(GenerateVariants(policy, sourcePassword));
            }
            
            // Only allow distinct values
            this.displayNameValues = this.displayNameValues.Distinct(PasswordVariant.Comparer).ToList();
        }
        
        private void InitializeLoginNameValues(ActiveDirectoryUserCredentials userData, SelmeRioSharedSettingsV5.MonitoringPolicy policy)
        {
            this.loginNameValues = new List<PasswordVariant>();

            // Account name entries come before the user principal name entries, so in a scan they
            // are tried first.
            if (!string.IsNullOrWhiteSpace(userData.AccountName))
            {
                var sourcePassword = userData.AccountName;
                
                // Add exact match
                this.loginNameValues.Add(new PasswordVariant(sourcePassword, PasswordCheckMatchType.ExactMatch));
                
                // Generate variants from source
                this.loginNameValues.AddRange(GenerateVariants(policy, sourcePassword));
            }
            
            // The exact entry here is the full principal name, so only a password that contains
            // all of it, domain part included, hits this entry; shorter forms can only come from
            // generated variants.
            if (!string.IsNullOrWhiteSpace(userData.UserPrincipalName))
            {
                var sourcePassword = userData.UserPrincipalName;
                
                // Add exact match
                this.loginNameValues.Add(new PasswordVariant(sourcePassword, PasswordCheckMatchType.ExactMatch));
                
                // Generate variants from source
                this.loginNameValues.AddRange(GenerateVariants(policy, sourcePassword));
            }
            
            // Only allow distinct values
            this.loginNameValues = this.loginNameValues.Distinct(PasswordVariant.Comparer).ToList();
        }
        
        private void InitializeEmailAddressValues(ActiveDirectoryUserCredentials userData, SelmeRioSharedSettingsV5.MonitoringPolicy policy)
        {
            this.emailValues = new List<PasswordVariant>();

            // Every non-blank address adds its own exact entry and variants; null or whitespace
            // elements are skipped, but the EmailAddresses collection itself must be non-null.
            foreach (string emailAddress in userData.EmailAddresses)
            {
                if (!string.IsNullOrWhiteSpace(emailAddress))
                {
                    var sourcePassword = emailAddress;

                    // Add exact match
                    this.emailValues.Add(new PasswordVariant(sourcePassword, PasswordCheckMatchType.ExactMatch));

                    // Generate variants from source
                    this.emailValues.AddRange(GenerateVariants(policy, sourcePassword));
                }
            }

            // Only allow distinct values
            this.emailValues = this.emailValues.Distinct(PasswordVariant.Comparer).ToList();
        }
        
        private CheckPasswordResult CheckForUserDisplayName(string passwordValue, PasswordCheckMatchType primaryRule, PasswordCheckMatchType[] rules)
        {
            // A null or whitespace password skips the scan and falls through to NotCompromised.
            if (!string.IsNullOrWhiteSpace(passwordValue))
            {
                foreach (PasswordVariant variant in this.displayNameValues)
                {
                    // Both sides are lowercased with the current culture before the containment
                    // test, so a first name "Anna" hits the password "Banana7!" because "banana7!"
                    // contains "anna"; the loop stops at the first variant that hits.
                    if (passwordValue.ToLower().Contains(variant.Value.ToLower()))
                    {
                        // Example: a caller rule of RootPasswordMatch with an ExactMatch variant
                        // reports RootPasswordMatch, and a caller rule of ExactMatch with a
                        // FuzzyMatch variant reports FuzzyMatch.
                        var bestMatchType = GetBestMatchType(primaryRule, variant.PrimaryRule);
                        // RevealedInExposure is false because the hit comes from profile data
                        // rather than an exposure source; MatchAttributes comes from the Utilities
                        // helper, given the chosen match type and the matched variant text.
                        return new CheckPasswordResult
                        {
                            PasswordIntegrity = PasswordIntegrityStatus.Compromised,
                            RevealedInExposure = false,
                            PrimaryMatchType = bestMatchType,
                            MatchTypes = MergeMatchTypes(rules, variant.Rules.ToArray()),
                            DetectionMethod = CompromiseDetectionMethod.UserDisplayName,
                            MatchAttributes = Utilities.GetNonExactMatchAttributesIfApplicable(bestMatchType, variant.Value)
                        };
                    }
                }
            }

            // Even a clean result names the detection method, so callers can tell which attribute
            // check produced it; every other field keeps its default.
            return new CheckPasswordResult
            {
                DetectionMethod = CompromiseDetectionMethod.UserDisplayName,
                PasswordIntegrity = PasswordIntegrityStatus.NotCompromised
            };
        }
        
        /// <summary>
        /// Same scan as the display name check but over account and principal name variants, and
        /// every result is tagged UserName.
        /// </summary>
        private CheckPasswordResult CheckForUserLoginName(string passwordValue, PasswordCheckMatchType primaryRule, PasswordCheckMatchType[] rules)
        {
            if (!string.IsNullOrWhiteSpace(passwordValue))
            {
                foreach (PasswordVariant variant in this.loginNameValues)
                {
                    if (passwordValue.ToLower().Contains(variant.Value.ToLower()))
                    {
                        var bestMatchType = GetBestMatchType(primaryRule, variant.PrimaryRule);
                        return new CheckPasswordResult
                        {
                            PasswordIntegrity = PasswordIntegrityStatus.Compromised,
                            RevealedInExposure = false,
                            PrimaryMatchType = bestMatchType,
                            MatchTypes = MergeMatchTypes(rules, variant.Rules.ToArray()),
                            DetectionMethod = CompromiseDetectionMethod.UserName,
                            MatchAttributes = Utilities.GetNonExactMatchAttributesIfApplicable(bestMatchType, variant.Value)
                        };
                    }
                }
            }
            
            return new CheckPasswordResult
            {
                DetectionMethod = CompromiseDetectionMethod.UserName,
                PasswordIntegrity = PasswordIntegrityStatus.NotCompromised
            };
        }
        
        /// <summary>
        /// Same scan over the email variants; every result is tagged UserEmail.
        /// </summary>
        private CheckPasswordResult CheckForUserEmail(string passwordValue, PasswordCheckMatchType primaryRule, PasswordCheckMatchType[] rules)
        {
            if (!string.IsNullOrWhiteSpace(passwordValue))
            {
                foreach (PasswordVariant variant in this.emailValues)
                {
                    if (passwordValue.ToLower().Contains(variant.Value.ToLower()))
                    {
                        var bestMatchType = GetBestMatchType(primaryRule, variant.PrimaryRule);
                        return new CheckPasswordResult
                        {
                            PasswordIntegrity = PasswordIntegrityStatus.Compromised,
                            RevealedInExposure = false,
                            PrimaryMatchType = bestMatchType,
                            MatchTypes = MergeMatchTypes(rules, variant.Rules.ToArray()),
                            DetectionMethod = CompromiseDetectionMethod.UserEmail,
                            MatchAttributes = Utilities.GetNonExactMatchAttributesIfApplicable(bestMatchType, variant.Value)
                        };
                    }
                }
            }
            
            return new CheckPasswordResult
            {
                DetectionMethod = CompromiseDetectionMethod.UserEmail,
                PasswordIntegrity = PasswordIntegrityStatus.NotCompromised
            };
        }
        
        // Compares two matchTypes and returns the more generous of the two 
        private PasswordCheckMatchType GetBestMatchType(PasswordCheckMatchType passwordValueType, PasswordCheckMatchType compareValueType)
        {
            // Equal types pass through unchanged, and a caller type of RootPasswordMatch always
            // wins; any other mismatch becomes FuzzyMatch, so ExactMatch against RootPasswordMatch
            // gives FuzzyMatch, not RootPasswordMatch.
            if (passwordValueType == compareValueType)
            {
                return passwordValueType;
            }
            else if (passwordValueType == PasswordCheckMatchType.RootPasswordMatch)
            {
                return PasswordCheckMatchType.RootPasswordMatch;
            }
            else
            {
                return PasswordCheckMatchType.FuzzyMatch;
            }
        }
        
        // Merges two password check rule sets together by combining them into a unique list of matches
        private PasswordCheckMatchType[] MergeMatchTypes(PasswordCheckMatchType[] passwordRules, PasswordCheckMatchType[] compareRules)
        {
            // Caller rules go in before variant rules and Distinct keeps first-seen order, so
            // [ExactMatch, FuzzyMatch] merged with [FuzzyMatch, RootPasswordMatch] gives
            // [ExactMatch, FuzzyMatch, RootPasswordMatch]; a null rules array makes AddRange
            // throw.
            var matchTypes = new List<PasswordCheckMatchType>();
            matchTypes.AddRange(passwordRules);
            matchTypes.AddRange(compareRules);
            return matchTypes.Distinct().ToArray();
        }
        
        private IEnumerable<PasswordVariant> GenerateVariants(SelmeRioSharedSettingsV5.MonitoringPolicy policy, string value)
        {
            // With fuzzy matching off, a list holds only the exact attribute values, so only
            // passwords that contain a whole attribute are flagged.
            if (policy.PasswordPolicy.FuzzyPasswordMatching)
            {
                return this.variantGenerator.GenerateVariants(value, policy);
            }
            else
            {
                return Enumerable.Empty<PasswordVariant>();
            }
        }
    }
}
