using System.Linq;
using ValdaTec.Models.GarsaviaApi;

namespace ValdaTec.Models
{
    /// <summary>
    /// Composed result of all checks run for one password operation.
    /// </summary>
    public class CheckPasswordOperationResult
    {
        public CheckPasswordOperationResult()
        {
            MatchResults = new CheckPasswordResult[0];
        }

        public bool DidNotCheck { get; set; }

        public bool UserNotMonitored { get; set; }

        public PasswordIntegrityStatus PasswordIntegrity { get; set; }

        public string PolicyId { get; set; }

        public string PolicyName { get; set; }

        /// <summary>The check results that did not come back as not compromised.</summary>
        public CheckPasswordResult[] MatchResults { get; set; }

        /// <summary>
        /// The match that stands for the whole operation: the first compromised result, preferring an exact match.
        /// </summary>
        public CheckPasswordResult GetPrimaryMatch()
        {
            var compromised = (MatchResults ?? new CheckPasswordResult[0])
                .Where(x => x != null && x.PasswordIntegrity == PasswordIntegrityStatus.Compromised)
                .ToArray();

            return compromised.FirstOrDefault(x => x.PrimaryMatchType == PasswordCheckMatchType.ExactMatch)
                ?? compromised.FirstOrDefault();
        }
    }
}
