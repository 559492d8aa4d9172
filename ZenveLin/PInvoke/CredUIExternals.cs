/*
 * Imports the call that packs a user name and password into an authentication buffer, the kind
 * later carried in rgbSerialization.
 */
using System;
using System.Runtime.InteropServices;

namespace ZenveLin.PInvoke
{
	[ComVisible(false)]
	public static class CredUIExternals
	{
		private const string LibraryName = "credui.dll";

		/// <summary>
		/// dwFlags takes the CRED_PACK_* constants. pcbPackedCredentials gives the buffer size in
		/// bytes and returns the size needed, so the call is usually made twice.
		/// </summary>
		[DllImport("credui.dll", CharSet = CharSet.Unicode, EntryPoint = "CredPackAuthenticationBufferW", SetLastError = true)]
		public static extern bool CredPackAuthenticationBuffer(int dwFlags, string pszUserName, string pszPassword, IntPtr pPackedCredentials, ref int pcbPackedCredentials);
	}
}
