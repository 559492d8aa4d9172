/*
 * Imports netapi32 calls for changing a user's password, finding a domain controller, and freeing
 * buffers that the API allocates. Results come back as return values and not through exceptions.
 */
using System;
using System.Runtime.InteropServices;

namespace ZenveLin.PInvoke
{
	[ComVisible(false)]
	public static class NetApi32Externals
	{
		private const string LibraryName = "netapi32.dll";

		/// <summary>
		/// Returns a NERR or Win32 code directly. 0 (NERR_Success) means the password was changed;
		/// compare any other value with the NERR_* and ERROR_* constants.
		/// </summary>
		[DllImport("netapi32.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "NetUserChangePassword", SetLastError = true)]
		public static extern uint NetUserChangePassword([MarshalAs(UnmanagedType.LPWStr)] string domainname, [MarshalAs(UnmanagedType.LPWStr)] string username, [MarshalAs(UnmanagedType.LPWStr)] string oldpassword, [MarshalAs(UnmanagedType.LPWStr)] string newpassword);

		/// <summary>
		/// On success DomainControllerInfo points to a buffer owned by netapi32. Marshal it into
		/// DOMAIN_CONTROLLER_INFO, then release it with NetApiBufferFree. The strings copied out
		/// stay valid after the free.
		/// </summary>
		[DllImport("netapi32.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "DsGetDcName", SetLastError = true)]
		public static extern int DsGetDcName([MarshalAs(UnmanagedType.LPWStr)] string ComputerName, [MarshalAs(UnmanagedType.LPWStr)] string DomainName, [In] IntPtr DomainGuid, [MarshalAs(UnmanagedType.LPWStr)] string SiteName, [MarshalAs(UnmanagedType.U4)] DSGETDCNAME_FLAGS Flags, out IntPtr DomainControllerInfo);

		/// <summary>
		/// Frees buffers allocated by netapi32, such as the one DsGetDcName returns.
		/// </summary>
		[DllImport("netapi32.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "NetApiBufferFree", SetLastError = true)]
		public static extern int NetApiBufferFree(IntPtr Buffer);
	}
}
