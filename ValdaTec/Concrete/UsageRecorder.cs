/*
 * Counts password-check outcomes into usage statistics kept in the local machine settings.
 * CmpCheck and the public PasswordChangeCheck differ only in which stats block they pass on,
 * CmpUsage or PasswordChangeUsage. Each runs inside UpdateLocalSettings and returns the same
 * settings object after the private overload has changed its stats in place. That overload always
 * adds to the total. For compromised results, it then classifies the primary match by detection
 * method, and in some cases by match type.
 */
namespace ValdaTec.Concrete
{
    using ValdaTec.Abstract;
    using ValdaTec.Abstract.DataStorage.Local.Settings;
    using ValdaTec.Models;
    using ValdaTec.Models.DataStorage.Local.Settings;
    using ValdaTec.Models.GarsaviaApi;

    /// <inheritdoc cref="IUsageRecorder" />
    public class UsageRecorder: IUsageRecorder
    {
        private readonly IMachinePersistentSettings machinePersistentSettings;

        public UsageRecorder(IMachinePersistentSettings machinePersistentSettings)
        {
            this.machinePersistentSettings = machinePersistentSettings;
        }

        /// <inheritdoc />
        public void CmpCheck(CheckPasswordOperationResult operationResult)
        {
            // The lambda changes the stats reached through localSettings and returns the same
            // instance, so UpdateLocalSettings receives those changes.
            this.machinePersistentSettings.UpdateLocalSettings(
                localSettings =>
                    {
                        // This resolves to the private two-parameter overload, not back to the
                        // public method, so there is no recursion.
                        this.PasswordChangeCheck(
                            localSettings.CmpUsage, operationResult);

                        return localSettings;
                    });
        }

        /// <inheritdoc />
        public void PasswordChangeCheck(CheckPasswordOperationResult operationResult)
        {
            this.machinePersistentSettings.UpdateLocalSettings(
                localSettings =>
                    {
                        this.PasswordChangeCheck(
                            localSettings.PasswordChangeUsage, operationResult);

                        return localSettings;
                    });
        }

        private void PasswordChangeCheck(
            SelmeRioLocalSettings.SelmeRioUsageStats stats,
            CheckPasswordOperationResult operationResult)
        {
            // Always record total check count
            stats.TotalChecks++;

            // Results that were not checked, or were checked but are not Compromised, only add to
            // TotalChecks.
            if (operationResult.DidNotCheck 
                   || operationResult.PasswordIntegrity != PasswordIntegrityStatus.Compromised)
            {
                return;
            }

            var primaryMatch = operationResult.GetPrimaryMatch();
            // A compromised result with no primary match counts as a check but not as a match.
            if (primaryMatch != null)
            {
                // TotalMatches counts every primary match, including detection methods not listed
                // below, which skip the first switch and go on to the match-type switch.
                stats.TotalMatches++;
                switch (primaryMatch.DetectionMethod)
                {
                    case CompromiseDetectionMethod.LocalDictionary:
                        stats.LocalDictionaryMatches++;
                        return;
                    case CompromiseDetectionMethod.PasswordSimilarity:
                        stats.SimilarityMatches++;
                        return;
                    case CompromiseDetectionMethod.UserDisplayName:
                        stats.DisplayNameMatches++;
                        return;
                    case CompromiseDetectionMethod.UserName:
                        stats.LoginNameMatches++;
                        return;
                    case CompromiseDetectionMethod.UserEmail:
                        stats.EmailMatches++;
                        return;
                    case CompromiseDetectionMethod.GarsaviaCredentialsApi:
                        stats.CredentialMatches++;
                        // This is the only case that breaks instead of returning, so credential
                        // API matches are also counted by match type below. For example, a
                        // FuzzyMatch found this way adds one each to TotalChecks, TotalMatches,
                        // CredentialMatches and FuzzyMatches.
                        break;
                    case CompromiseDetectionMethod.RepeatingCharacters:
                        stats.RepeatingCharactersMatches++;
                        return;
                    case CompromiseDetectionMethod.MinimumLength:
                        stats.MinimumLengthMatches++;
                        return;
                    case CompromiseDetectionMethod.MaximumLength:
                        stats.MaximumLengthMatches++;
                        return;
                    case CompromiseDetectionMethod.AtLeastOneUppercaseCharacter:
                        stats.AtLeastOneUppercaseCharacterMatches++;
                        return;
                    case CompromiseDetectionMethod.AtLeastOneLowercaseCharacter:
                        stats.AtLeastOneLowercaseCharacterMatches++;
                        return;
                    case CompromiseDetectionMethod.AtLeastOneNumber:
                        stats.AtLeastOneNumberMatches++;
                        return;
                    case CompromiseDetectionMethod.AtLeastOneSymbol:
                        stats.AtLeastOneSymbolMatches++;
                        return;
                }

                // Match types other than these two add nothing further.
                switch (primaryMatch.PrimaryMatchType)
                {
                    case PasswordCheckMatchType.FuzzyMatch:
                        stats.FuzzyMatches++;
                        break;
                    case PasswordCheckMatchType.RootPasswordMatch:
                        stats.RootPasswordMatches++;
                        break;
                }
            }
        }
    }
}
