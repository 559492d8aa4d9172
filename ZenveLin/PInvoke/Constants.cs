/*
 * Collects the numeric codes used with the native calls: Win32 errors, credential packing flags,
 * NTSTATUS values and NERR results.
 */
using System.Runtime.InteropServices;

namespace ZenveLin.PInvoke
{
	[ComVisible(false)]
	public static class Constants
	{
		/// <summary>
		/// uint.MaxValue stands for "no default credential" because valid credential indexes start
		/// at zero.
		/// </summary>
		public const uint CREDENTIAL_PROVIDER_NO_DEFAULT = uint.MaxValue;

		public const uint ERROR_ACCESS_DENIED = 5u;

		public const uint ERROR_INVALID_PASSWORD = 86u;

		public const uint ERROR_INSUFFICIENT_BUFFER = 122u;

		public const int CRED_PACK_PROTECTED_CREDENTIALS = 1;

		public const int CRED_PACK_ID_PROVIDER_CREDENTIALS = 8;

		/// <summary>
		/// The NTSTATUS values are declared as negative ints because their high bit is set; compare
		/// them against signed status values.
		/// </summary>
		public const int STATUS_PASSWORD_MUST_CHANGE = -1073741276;

		public const int STATUS_ACCOUNT_RESTRICTION = -1073741714;

		public const int STATUS_LOGON_FAILURE = -1073741715;

		public const uint NERR_Success = 0u;

		public const uint NERR_InvalidComputer = 2351u;

		public const uint NERR_NotPrimary = 2226u;

		public const uint NERR_UserNotFound = 2221u;

		public const uint NERR_PasswordTooShort = 2245u;
	}
}
