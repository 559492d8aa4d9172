using System.Runtime.InteropServices;

namespace ZenveLin
{
    /// <summary>
    /// NTSTATUS values LogonUI reports to a credential (ReportResult) and the HRESULTs the filter returns.
    /// </summary>
    [ComVisible(false)]
    public static class HResult
    {
        public const int S_OK = 0;

        public const int E_NOTIMPL = unchecked((int)0x80004001);

        public const int STATUS_SUCCESS = 0;

        public const int STATUS_ACCOUNT_RESTRICTION = unchecked((int)0xC000006E);

        public const int STATUS_LOGON_FAILURE = unchecked((int)0xC000006D);

        public const int STATUS_PASSWORD_MUST_CHANGE = unchecked((int)0xC0000224);
    }
}
