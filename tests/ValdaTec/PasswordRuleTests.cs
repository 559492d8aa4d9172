using ValdaTec.Concrete.PolicyEnforcement;
using Xunit;

namespace Garsavia.Tests.ValdaTec
{
    public class PasswordRuleTests
    {
        [Theory]
        [InlineData("password", "password", 0)]
        [InlineData("password", "passwrod", 1)]
        [InlineData("kitten", "sitting", 3)]
        [InlineData("", "abc", 3)]
        public void SimilarityDistanceCountsEditsAndTranspositions(string a, string b, int expected)
        {
            Assert.Equal(expected, new DamerauLevenshteinDistanceCalculator().Calculate(a, b));
        }
    }
}
