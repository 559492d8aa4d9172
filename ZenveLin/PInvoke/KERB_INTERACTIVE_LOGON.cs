using System.Runtime.InteropServices;

namespace ZenveLin.PInvoke
{
    /// <summary>
    /// KERB_INTERACTIVE_LOGON (ntsecapi.h). MessageType is a KERB_LOGON_SUBMIT_TYPE value.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct KERB_INTERACTIVE_LOGON
    {
        public const int KerbInteractiveLogon = 2;

        public const int KerbWorkstationUnlockLogon = 7;

        public int MessageType;

        public UNICODE_STRING LogonDomainName;

        public UNICODE_STRING UserName;

        public UNICODE_STRING Password;
    }
}
