using System;
using ValdaTec.Models;
using ValdaTec.Models.DataStorage.ActiveDirectory;
using ValdaTec.Models.DataStorage.Settings;
using ValdaTec.Models.Events;

namespace ValdaTec.Abstract.PolicyEnforcement
{
    /// <summary>
    /// Checks an account's credentials against its effective monitoring policy.
    /// </summary>
    public interface IAccountCredentialsChecker
    {
        CheckPasswordOperationResult CheckCredentialsForPasswordChange(SelmeRioCompositeSettings settings, ActiveDirectoryUserCredentials user, string oldPassword, bool setOperation, Action<CheckPasswordOperationNotificationEventArgs> notifyAction);

        CheckPasswordOperationResult CheckCredentialsForContinuousProtection(SelmeRioCompositeSettings settings, ActiveDirectoryUserCredentials user, string policyId, Action<CheckPasswordOperationNotificationEventArgs> notifyAction);

        CheckPasswordOperationResult CheckCredentialsForTest(SelmeRioCompositeSettings settings, ActiveDirectoryUserCredentials user, Action<CheckPasswordOperationNotificationEventArgs> notifyAction);
    }
}
