using System;
using System.Runtime.InteropServices;

namespace ValdaTec.PInvoke.Wldap32
{
    /// <summary>
    /// Types, constants and callbacks of the Windows LDAP client API (winldap.h).
    /// </summary>
    public static class Wldap32Types
    {
        public const uint LDAP_MOD_ADD = 0x00;
        public const uint LDAP_MOD_REPLACE = 0x02;
        public const uint LDAP_MOD_BVALUES = 0x80;

        public const uint LDAP_OPT_REFERRALS = 0x08;
        public const uint LDAP_OPT_PROTOCOL_VERSION = 0x11;
        public const uint LDAP_OPT_HOST_NAME = 0x30;
        public const uint LDAP_OPT_REFERRAL_CALLBACK = 0x70;
        public const uint LDAP_OPT_AUTO_RECONNECT = 0x91;

        public const uint LDAP_VERSION1 = 1;
        public const uint LDAP_VERSION2 = 2;
        public const uint LDAP_VERSION3 = 3;

        public const uint ULONG_LDAP_AUTH_SIMPLE = 0x80;
        public const uint ULONG_LDAP_AUTH_NEGOTIATE = 0x486;

        /// <summary>
        /// Return codes of the LDAP API (winldap.h).
        /// </summary>
        public enum LdapRetCode : uint
        {
            LDAP_SUCCESS = 0x00,
            LDAP_OPERATIONS_ERROR = 0x01,
            LDAP_PROTOCOL_ERROR = 0x02,
            LDAP_TIMELIMIT_EXCEEDED = 0x03,
            LDAP_SIZELIMIT_EXCEEDED = 0x04,
            LDAP_COMPARE_FALSE = 0x05,
            LDAP_COMPARE_TRUE = 0x06,
            LDAP_AUTH_METHOD_NOT_SUPPORTED = 0x07,
            LDAP_STRONG_AUTH_REQUIRED = 0x08,
            LDAP_REFERRAL_V2 = 0x09,
            LDAP_PARTIAL_RESULTS = 0x09,
            LDAP_REFERRAL = 0x0A,
            LDAP_ADMIN_LIMIT_EXCEEDED = 0x0B,
            LDAP_UNAVAILABLE_CRIT_EXTENSION = 0x0C,
            LDAP_CONFIDENTIALITY_REQUIRED = 0x0D,
            LDAP_SASL_BIND_IN_PROGRESS = 0x0E,
            LDAP_NO_SUCH_ATTRIBUTE = 0x10,
            LDAP_UNDEFINED_TYPE = 0x11,
            LDAP_INAPPROPRIATE_MATCHING = 0x12,
            LDAP_CONSTRAINT_VIOLATION = 0x13,
            LDAP_ATTRIBUTE_OR_VALUE_EXISTS = 0x14,
            LDAP_INVALID_SYNTAX = 0x15,
            LDAP_NO_SUCH_OBJECT = 0x20,
            NO_SUCH_OBJECT = LDAP_NO_SUCH_OBJECT,
            LDAP_ALIAS_PROBLEM = 0x21,
            LDAP_INVALID_DN_SYNTAX = 0x22,
            LDAP_IS_LEAF = 0x23,
            LDAP_ALIAS_DEREF_PROBLEM = 0x24,
            LDAP_INAPPROPRIATE_AUTH = 0x30,
            LDAP_INVALID_CREDENTIALS = 0x31,
            LDAP_INSUFFICIENT_RIGHTS = 0x32,
            LDAP_BUSY = 0x33,
            LDAP_UNAVAILABLE = 0x34,
            LDAP_UNWILLING_TO_PERFORM = 0x35,
            LDAP_LOOP_DETECT = 0x36,
            LDAP_SORT_CONTROL_MISSING = 0x3C,
            LDAP_OFFSET_RANGE_ERROR = 0x3D,
            LDAP_NAMING_VIOLATION = 0x40,
            LDAP_OBJECT_CLASS_VIOLATION = 0x41,
            LDAP_NOT_ALLOWED_ON_NONLEAF = 0x42,
            LDAP_NOT_ALLOWED_ON_RDN = 0x43,
            LDAP_ALREADY_EXISTS = 0x44,
            LDAP_NO_OBJECT_CLASS_MODS = 0x45,
            LDAP_RESULTS_TOO_LARGE = 0x46,
            LDAP_AFFECTS_MULTIPLE_DSAS = 0x47,
            LDAP_VIRTUAL_LIST_VIEW_ERROR = 0x4C,
            LDAP_OTHER = 0x50,
            LDAP_SERVER_DOWN = 0x51,
            LDAP_LOCAL_ERROR = 0x52,
            LDAP_ENCODING_ERROR = 0x53,
            LDAP_DECODING_ERROR = 0x54,
            LDAP_TIMEOUT = 0x55,
            LDAP_AUTH_UNKNOWN = 0x56,
            LDAP_FILTER_ERROR = 0x57,
            LDAP_USER_CANCELLED = 0x58,
            LDAP_PARAM_ERROR = 0x59,
            LDAP_NO_MEMORY = 0x5A,
            LDAP_CONNECT_ERROR = 0x5B,
            LDAP_NOT_SUPPORTED = 0x5C,
            LDAP_CONTROL_NOT_FOUND = 0x5D,
            LDAP_NO_RESULTS_RETURNED = 0x5E,
            LDAP_MORE_RESULTS_TO_RETURN = 0x5F,
            LDAP_CLIENT_LOOP = 0x60,
            LDAP_REFERRAL_LIMIT_EXCEEDED = 0x61
        }

        /// <summary>
        /// Keyword mask of the "Microsoft-Windows-LDAP-Client" ETW provider.
        /// </summary>
        [Flags]
        public enum LdapTraceFlags : uint
        {
            DEBUG_NORMAL = 0x1A59AFA3
        }

        public static bool IsSuccess(LdapRetCode returnCode)
        {
            return returnCode == LdapRetCode.LDAP_SUCCESS;
        }

        /// <summary>
        /// struct l_timeval
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct LDAP_TIMEVAL
        {
            public int tv_sec;
            public int tv_usec;
        }

        /// <summary>
        /// struct berval
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct LDAP_BERVAL
        {
            public uint bv_len;
            public IntPtr bv_val;
        }

        /// <summary>
        /// LDAPControlW
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct LDAPControlW
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public string ldctl_oid;

            public LDAP_BERVAL ldctl_value;

            [MarshalAs(UnmanagedType.U1)]
            public bool ldctl_iscritical;
        }

        /// <summary>
        /// LDAPModW (mod_vals holds a PWCHAR* or, with LDAP_MOD_BVALUES, a berval**).
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct LDAPModW
        {
            public uint mod_op;
            public IntPtr mod_type;
            public IntPtr mod_vals;
        }

        /// <summary>
        /// LDAP_REFERRAL_CALLBACK
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct LDAP_REFERRAL_CALLBACK
        {
            public uint SizeOfCallbacks;
            public IntPtr QueryForConnection;
            public IntPtr NotifyRoutine;
            public IntPtr DereferenceRoutine;
        }

        /// <summary>
        /// QUERYFORCONNECTION: called by the library when it chases a referral.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate uint LDAP_REFERRAL_CALLBACK_QUERYFORCONNECTION(
            IntPtr primaryConnection,
            IntPtr referralFromConnection,
            [MarshalAs(UnmanagedType.LPWStr)] string newDN,
            [MarshalAs(UnmanagedType.LPStr)] string hostName,
            uint portNumber,
            IntPtr secAuthIdentity,
            IntPtr currentUserToken,
            out IntPtr connectionToUse);
    }
}
