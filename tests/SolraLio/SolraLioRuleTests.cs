using System.IO;
using System.Linq;
using Xunit;

namespace Garsavia.Tests.SolraLioTool
{
    /// <summary>The rules and error paths behind SolraLio's switches.</summary>
    [Collection("Registry")]
    public class SolraLioRuleTests : IClassFixture<ProductDomain>
    {
        private readonly ProductDomain domain;

        public SolraLioRuleTests(ProductDomain domain)
        {
            this.domain = domain;
            domain.ImportStaffSettings();
        }

        [Theory]
        [InlineData("Fatal Error: Seriously? 0 iterations?", "--test-enum", "--iter", "0")]
        [InlineData("Fatal Error: Seriously? 1001 iterations?", "--test-user-policy-ident", "--username", "GARSAVIA\\alice", "--iter", "1001")]
        [InlineData("Fatal Error: Thread count must be between 1 and 5, inclusive.", "--test-user-policy-ident", "--username", "GARSAVIA\\alice", "--threads", "6")]
        public void IterationsAndThreadsOutOfRangeAreRefused(string expected, params string[] args)
        {
            var output = SolraLioProgram.Run(args);

            Assert.Equal(expected, output.Trim().Split('\n').Last().Trim());
        }

        [Fact]
        public void OnlyTheDefaultPolicyIsInForceWithoutAPlanAllowingSeveral()
        {
            var folder = ProductDomain.TempFolder();
            try
            {
                var yaml = Path.Combine(folder, "p.yaml");
                File.WriteAllText(yaml, "policies:\n- name: Service accounts\n  users:\n  - CN=Backup Service,CN=Users," + domain.NamingContext + "\n");
                SolraLioProgram.Run("--import-policies", yaml);

                var output = SolraLioProgram.Run("--test-user-policy-ident", "--username", "GARSAVIA\\svc-backup", "--no-throttle");

                Assert.Contains("user CN=Backup Service,CN=Users," + domain.NamingContext + " is not covered by any enabled policy", output);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void ImportPoliciesSkipsEntitiesMissingFromAd()
        {
            var folder = ProductDomain.TempFolder();
            try
            {
                var yaml = Path.Combine(folder, "p.yaml");
                File.WriteAllText(yaml, "policies:\n- isDefault: true\n  orgUnits:\n  - OU=Nowhere," + domain.NamingContext + "\n");

                var output = SolraLioProgram.Run("--import-policies", yaml);

                Assert.Contains("Object OU=Nowhere," + domain.NamingContext + " was not found in Active Directory and is skipped.", output);
                Assert.Empty(domain.LoadSettings().DefaultMonitoringPolicy.MonitoredUsers.ContainersOUs);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Theory]
        [InlineData("--import-config", "Input file {0} not found.")]
        [InlineData("--import-policies", "Input file {0} not found.")]
        public void AMissingInputFileIsReported(string option, string expected)
        {
            var missing = Path.Combine(Path.GetTempPath(), "garsavia-missing-" + System.Guid.NewGuid().ToString("N") + ".txt");

            var output = SolraLioProgram.Run(option, missing);

            Assert.Contains(string.Format(expected, missing), output);
        }

        [Fact]
        public void APolicyFileWithoutPoliciesChangesNothing()
        {
            var folder = ProductDomain.TempFolder();
            try
            {
                var yaml = Path.Combine(folder, "p.yaml");
                File.WriteAllText(yaml, "policies: []\n");

                var output = SolraLioProgram.Run("--import-policies", yaml);

                Assert.Contains($"Input file {yaml} does not define any policies.", output);
                Assert.Single(domain.LoadSettings().DefaultMonitoringPolicy.MonitoredUsers.ContainersOUs);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
