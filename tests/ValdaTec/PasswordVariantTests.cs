using System.Linq;
using ValdaTec.Abstract.PolicyEnforcement;
using ValdaTec.Concrete.PolicyEnforcement;
using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;
using Xunit;

namespace Garsavia.Tests.ValdaTec
{
    /// <summary>Variants generated with the product's transforms, in their registration order.</summary>
    public class PasswordVariantTests
    {
        private static IPasswordTransform[] Transforms()
        {
            var leet = new LeetSpeakPasswordTransform();
            return new IPasswordTransform[]
            {
                new LowercasePasswordTransform(), leet, new TrimPrefixAndSuffixNonAlphaPasswordTransform(),
                new TrimPrefixAndSuffixNonAlphaWithLeetNormalizationPasswordTransform(leet)
            };
        }

        private static SelmeRioSharedSettingsV5.MonitoringPolicy Policy(bool fuzzy, bool root)
        {
            var policy = new SelmeRioSharedSettingsV5.MonitoringPolicy();
            policy.PasswordPolicy.FuzzyPasswordMatching = fuzzy;
            policy.PasswordPolicy.RootPasswordDetection = root;
            return policy;
        }

        [Theory]
        [InlineData(true, true, "!4202dr0wss@P|p@ssw0rd2024!|!4202dr0wss@p|password2o2a!|!a2o2drowssap|p@ssw0rd|dr0wss@p|password|drowssap")]
        [InlineData(true, false, "!4202dr0wss@P|p@ssw0rd2024!|!4202dr0wss@p|password2o2a!|!a2o2drowssap")]
        [InlineData(false, true, "p@ssw0rd|dr0wss@p")]
        [InlineData(false, false, "")]
        public void PasswordVariantsFollowFuzzyAndRootSettings(bool fuzzy, bool root, string expected)
        {
            var variants = new PasswordVariantGenerator(Transforms()).GenerateVariants(" P@ssw0rd2024! ", Policy(fuzzy, root));

            Assert.Equal(expected, string.Join("|", variants.Select(x => x.Value)));
        }

        [Fact]
        public void PasswordVariantsAreNeverEmptyOrRepeated()
        {
            var generator = new PasswordVariantGenerator(Transforms());

            Assert.Empty(generator.GenerateVariants("2024!!", Policy(false, true)));
            Assert.Equal(new[] { "anna" }, generator.GenerateVariants("anna", Policy(true, true)).Select(x => x.Value));
        }

        [Theory]
        [InlineData(true, "john.smith1|john.smithi")]
        [InlineData(false, "")]
        public void SourceVariantsUseOnlyFuzzyTransformsWithoutReversal(bool fuzzy, string expected)
        {
            var variants = new SourceVariantGenerator(Transforms()).GenerateVariants("John.Smith1", Policy(fuzzy, true));

            Assert.Equal(expected, string.Join("|", variants.Select(x => x.Value)));
        }
    }
}
