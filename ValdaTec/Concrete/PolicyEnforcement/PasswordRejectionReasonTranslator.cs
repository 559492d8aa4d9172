/*
 * Turns a set of password check results into one entry per rejection reason, for display or
 * reporting. GetRejectionReasons keeps only compromised results and maps each detection method to
 * a reason. For the external passwords API, each match type on the result maps to its own reason
 * instead. AddRejectionReason stores the first attributes seen for a reason. Later hits on the
 * same reason only merge their dictionary terms or matched variants into that entry, dropping
 * duplicates without regard to case.
 */
namespace ValdaTec.Concrete.PolicyEnforcement
{
    using ValdaTec.Abstract.PolicyEnforcement;
    using ValdaTec.Models;
    using ValdaTec.Models.GarsaviaApi;
    using ValdaTec.Models.PolicyEnforcement;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class PasswordRejectionReasonTranslator : IPasswordRejectionReasonTranslator
    {
        /// <summary>
        /// Walks the results in order and fills a dictionary keyed by reason, so each reason
        /// appears at most once however many results produce it. An empty input gives an empty
        /// dictionary, and the caller sees it only through a read-only interface.
        /// </summary>
        public IReadOnlyDictionary<PasswordRejectionReason, MatchAttributesBase> GetRejectionReasons(IEnumerable<CheckPasswordResult> matchResults)
        {
            Dictionary<PasswordRejectionReason, MatchAttributesBase> results = new Dictionary<PasswordRejectionReason, MatchAttributesBase> { };

            foreach (CheckPasswordResult result in matchResults)
            {
                // Results that are not marked Compromised add nothing, whatever their detection
                // method or attributes.
                if (result.PasswordIntegrity != PasswordIntegrityStatus.Compromised) continue;
                // This switch has no default, so a compromised result whose detection method is
                // not listed here is dropped without a reason.
                switch (result.DetectionMethod)
                {
                    case CompromiseDetectionMethod.LocalDictionary:
                        AddRejectionReason(PasswordRejectionReason.LocalDictionaryMatch, result.MatchAttributes, ref results);
                        break;
                    case CompromiseDetectionMethod.PasswordSimilarity:
                        AddRejectionReason(PasswordRejectionReason.TooSimilar, result.MatchAttributes, ref results);
                        break;
                    case CompromiseDetectionMethod.UserEmail:
                        AddRejectionReason(PasswordRejectionReason.EmailMatch, result.MatchAttributes, ref results);
                        break;
                    case CompromiseDetectionMethod.UserName:
                        AddRejectionReason(PasswordRejectionReason.UsernameMatch, result.MatchAttributes, ref results);
                        break;
                    case CompromiseDetectionMethod.UserDisplayName:
                        AddRejectionReason(PasswordRejectionReason.NameMatch, result.MatchAttributes, ref results);
                        break;
                    case CompromiseDetectionMethod.RepeatingCharacters:
                        AddRejectionReason(PasswordRejectionReason.RepeatingCharactersMatch, result.MatchAttributes, ref results);
                        break;
                    case CompromiseDetectionMethod.MinimumLength:
                        AddRejectionReason(PasswordRejectionReason.TooShort, result.MatchAttributes, ref results);
                        break;
                    case CompromiseDetectionMethod.MaximumLength:
                        AddRejectionReason(PasswordRejectionReason.TooLong, result.MatchAttributes, ref results);
                        break;
                    case CompromiseDetectionMethod.AtLeastOneUppercaseCharacter:
                        AddRejectionReason(PasswordRejectionReason.MissingUppercaseCharacter, result.MatchAttributes, ref results);
                        break;
                    case CompromiseDetectionMethod.AtLeastOneLowercaseCharacter:
                        AddRejectionReason(PasswordRejectionReason.MissingLowercaseCharacter, result.MatchAttributes, ref results);
                        break;
                    case CompromiseDetectionMethod.AtLeastOneNumber:
                        AddRejectionReason(PasswordRejectionReason.MissingNumber, result.MatchAttributes, ref results);
                        break;
                    case CompromiseDetectionMethod.AtLeastOneSymbol:
                        AddRejectionReason(PasswordRejectionReason.MissingSymbol, result.MatchAttributes, ref results);
                        break;
                    case CompromiseDetectionMethod.GarsaviaCredentialsApi:
                        AddRejectionReason(PasswordRejectionReason.CredentialsMatch, result.MatchAttributes, ref results);
                        break;
                    case CompromiseDetectionMethod.GarsaviaPasswordsApi:
                        // One result can carry several match types, so one result can add up to
                        // three reasons here. Each of those reasons gets the same MatchAttributes.
                        // Match types other than the three listed are ignored.
                        foreach (PasswordCheckMatchType matchType in result.MatchTypes)
                        {
                            switch (matchType)
                            {
                                case PasswordCheckMatchType.ExactMatch:
                                    AddRejectionReason(PasswordRejectionReason.Compromised, result.MatchAttributes, ref results);
                                    break;
                                case PasswordCheckMatchType.RootPasswordMatch:
                                    AddRejectionReason(PasswordRejectionReason.RootMatch, result.MatchAttributes, ref results);
                                    break;
                                case PasswordCheckMatchType.FuzzyMatch:
                                    AddRejectionReason(PasswordRejectionReason.FuzzyMatch, result.MatchAttributes, ref results);
                                    break;
                            }
                        }

                        break;
                }

            }

            return results;
        }

        /// <summary>
        /// The first call for a reason stores its attributes as given, even when they are null.
        /// Later calls never replace that entry; they can only merge into it. A merge happens only
        /// when both the stored and the incoming attributes are the same one of the two
        /// list-carrying kinds. If the first stored value was null or of another kind, later
        /// attributes for that reason are dropped.
        /// </summary>
        private static void AddRejectionReason(PasswordRejectionReason reason, MatchAttributesBase attribs, ref Dictionary<PasswordRejectionReason, MatchAttributesBase> results)
        {
            if (!results.TryGetValue(reason, out MatchAttributesBase localAttribs))
            {
                results.Add(reason, attribs);
            }
            else
            {
                // Merges two dictionary-match attribute sets by concatenating their Terms and
                // removing duplicates case-insensitively, keeping the first spelling seen.
                // Example: stored ["Summer","winter"] plus incoming ["summer","autumn"] becomes
                // ["Summer","winter","autumn"]. The merged array is written back to the stored
                // entry's Terms.
                if(attribs != null && localAttribs is LocalDictionaryMatchAttributes localDictionaryMatchAttributes && attribs is LocalDictionaryMatchAttributes attribsDictionaryAttribs)
                {
                    List<string> newTerms = localDictionaryMatchAttributes.Terms.ToList();
                    newTerms.AddRange(attribsDictionaryAttribs.Terms);
                    localDictionaryMatchAttributes.Terms = newTerms.Distinct(StringComparer.InvariantCultureIgnoreCase).ToArray();
                }
                else
                {
                    // The same merge, applied to the MatchedVariants of non-exact match
                    // attributes, is tried only when the dictionary-term case did not apply.
                    if (attribs != null && localAttribs is NonExactMatchAttributes nonExactMatchAttributes && attribs is NonExactMatchAttributes attribNonExactMatchAttributes)
                    {
                        List<string> newVariants = nonExactMatchAttributes.MatchedVariants.ToList();
                        newVariants.AddRange(attribNonExactMatchAttributes.MatchedVariants);
                        nonExactMatchAttributes.MatchedVariants = newVariants.Distinct(StringComparer.InvariantCultureIgnoreCase).ToArray();
                    }
                }
            }
        }
    }
}
