using System.Threading.Tasks;
using ValdaTec.Concrete.PolicyEnforcement;
using ValdaTec.Models;
using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;
using ValdaTec.Models.GarsaviaApi;
using Xunit;

namespace Garsavia.Tests.ValdaTec
{
    public class PasswordRuleTests
    {
        private static readonly PasswordCheckMatchType[] Exact = { PasswordCheckMatchType.ExactMatch };

        [Theory]
        [InlineData("password", "password", 0)]
        [InlineData("password", "passwrod", 1)]
        [InlineData("kitten", "sitting", 3)]
        [InlineData("", "abc", 3)]
        public void SimilarityDistanceCountsEditsAndTranspositions(string a, string b, int expected)
        {
            Assert.Equal(expected, new DamerauLevenshteinDistanceCalculator().Calculate(a, b));
        }

        [Fact]
        public async Task LengthCheckerRejectsBelowMinimumAndAboveMaximum()
        {
            var checker = new PasswordLengthChecker();
            Assert.Equal(PasswordIntegrityStatus.Compromised, (await checker.CheckMinimumLengthAsync("Short1!", 8, PasswordCheckMatchType.ExactMatch, Exact)).PasswordIntegrity);
            Assert.Equal(PasswordIntegrityStatus.NotCompromised, (await checker.CheckMinimumLengthAsync("LongEnough", 8, PasswordCheckMatchType.ExactMatch, Exact)).PasswordIntegrity);
            Assert.Equal(PasswordIntegrityStatus.Compromised, (await checker.CheckMaximumLengthAsync("LongEnough", 8, PasswordCheckMatchType.ExactMatch, Exact)).PasswordIntegrity);
            var empty = (await checker.CheckMinimumLengthAsync(" ", 1, PasswordCheckMatchType.ExactMatch, Exact));
            Assert.Equal(PasswordIntegrityStatus.Unknown, empty.PasswordIntegrity);
            Assert.NotNull(empty.FailureMessage);
        }

        [Fact]
        public async Task ComplexityCheckerNeedsEachCharacterClass()
        {
            var checker = new PasswordComplexityChecker();
            Assert.Equal(PasswordIntegrityStatus.Compromised, (await checker.CheckForAtLeastOneUppercaseCharacterAsync("lower1!", PasswordCheckMatchType.ExactMatch, Exact)).PasswordIntegrity);
            Assert.Equal(PasswordIntegrityStatus.NotCompromised, (await checker.CheckForAtLeastOneLowercaseCharacterAsync("UPPERx", PasswordCheckMatchType.ExactMatch, Exact)).PasswordIntegrity);
            Assert.Equal(PasswordIntegrityStatus.Compromised, (await checker.CheckForAtLeastOneNumberAsync("NoDigits!", PasswordCheckMatchType.ExactMatch, Exact)).PasswordIntegrity);
            Assert.Equal(PasswordIntegrityStatus.NotCompromised, (await checker.CheckForAtLeastOneSymbolAsync("has#symbol", PasswordCheckMatchType.ExactMatch, Exact)).PasswordIntegrity);
            Assert.Equal(PasswordIntegrityStatus.Compromised, (await checker.CheckForAtLeastOneSymbolAsync("NoSymbol1", PasswordCheckMatchType.ExactMatch, Exact)).PasswordIntegrity);
        }

        [Fact]
        public async Task RepeatingCharacterCheckerRejectsLongerRuns()
        {
            var checker = new RepeatingCharacterChecker();
            Assert.Equal(PasswordIntegrityStatus.NotCompromised, (await checker.CheckAsync("baaad", 3, PasswordCheckMatchType.ExactMatch, Exact)).PasswordIntegrity);
            Assert.Equal(PasswordIntegrityStatus.Compromised, (await checker.CheckAsync("baaaad", 3, PasswordCheckMatchType.ExactMatch, Exact)).PasswordIntegrity);
        }

        [Fact]
        public void NormaliserUndoesLeetSpeak()
        {
            Assert.Equal("password", new PasswordNormalizer(new LeetSpeakPasswordTransform()).Normalize("P@$$w0rd"));
        }

        [Fact]
        public void RootTransformsTrimNonLettersAtBothEnds()
        {
            Assert.Equal("summer", new TrimPrefixAndSuffixNonAlphaPasswordTransform().Transform("2024Summer!!"));
            Assert.Equal("password", new TrimPrefixAndSuffixNonAlphaWithLeetNormalizationPasswordTransform(new LeetSpeakPasswordTransform()).Transform("1P@ssw0rd99"));
        }
    }
}
