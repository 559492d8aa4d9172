/*
 * Imports the Windows calls that test whether a credential string is already protected and that
 * protect it. Both are set to SetLastError, so after a false return the error code comes from
 * Marshal.GetLastWin32Error.
 */
using System;
using System.Runtime.InteropServices;

namespace ZenveLin.PInvoke
{
	[ComVisible(false)]
	public static class Advapi32Externals
	{
		private const string LibraryName = "Advapi32.dll";

		[DllImport("Advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "CredIsProtectedW", SetLastError = true)]
		public static extern bool CredIsProtected([MarshalAs(UnmanagedType.LPWStr)] string pszProtectedCredentials, out int pProtectionType);

		/// <summary>
		/// The output buffer is a raw pointer that the caller allocates, and pcchMaxChars gives its
		/// size in characters. The caller typically calls first to learn the size needed
		/// (ERROR_INSUFFICIENT_BUFFER), then calls again with a buffer of that size.
		/// </summary>
		[DllImport("Advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "CredProtectW", SetLastError = true)]
		public static extern bool CredProtect([MarshalAs(UnmanagedType.Bool)] bool fAsSelf, [MarshalAs(UnmanagedType.LPWStr)] string pszCredentials, int cchCredentials, IntPtr pszProtectedCredentials, ref int pcchMaxChars, ref int pProtectionType);
	}
}
