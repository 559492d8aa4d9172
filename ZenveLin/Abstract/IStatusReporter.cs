using ZenveLin.Models;

namespace ZenveLin.Abstract
{
    /// <summary>
    /// Reports password validation status
    /// </summary>
    public interface IStatusReporter
    {
        /// <summary>
        /// Get a description of the status codes that have been reported, along with corresponding
        /// text that should be displayed.
        /// </summary>
        /// <param name="ntsStatus"></param>
        /// <param name="ntsSubstatus"></param>
        /// <param name="userSid"></param>
        /// <param name="specifiedUsername"></param>
        /// <param name="innerProviderResult"></param>
        /// <param name="innerProviderIconKind"></param>
        /// <param name="innerProviderStatusText"></param>
        /// <returns></returns>
        ReportStatusResult ReportStatus(int ntsStatus, int ntsSubstatus, string userSid, string specifiedUsername, int innerProviderResult, StatusIconKind innerProviderIconKind, string innerProviderStatusText);

        /// <summary>
        /// Get password policy information with relevant descriptive text
        /// </summary>
        /// <param name="userSid"></param>
        /// <param name="specifiedUsername"></param>
        /// <returns></returns>
        string GetPasswordPolicyDescriptiveText(string userSid, string specifiedUsername);
    }
}
