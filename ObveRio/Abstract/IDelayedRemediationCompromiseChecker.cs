using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Models;
using ValdaTec.Models.DataStorage.Settings;
using ValdaTec.Models.DataStorage.ActiveDirectory;

namespace ObveRio.Abstract
{
    public interface IDelayedRemediationCompromiseChecker
    {
        bool IsAccountCompromised(string accountGuid);
        bool RecheckAccountForCompromise(SelmeRioCompositeSettings settings, CompromiseTrackingItem item, IAdAccessIssueStatusReporter ldapObjectSkipper, out CheckPasswordOperationResult checkResult);
        void ClearAlertForUser(string accountGuid);
    }
}
