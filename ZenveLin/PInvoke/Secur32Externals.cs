/*
 * Imports the LSA calls used in order: open an untrusted connection, look up an authentication
 * package's number by name, then deregister to close the handle. Each returns an NTSTATUS as uint,
 * where 0 means success.
 */
using System;
using System.Runtime.InteropServices;

namespace ZenveLin.PInvoke
{
	public static class Secur32Externals
	{
		private const string LibraryName = "secur32.dll";

		[DllImport("secur32.dll", EntryPoint = "LsaConnectUntrusted")]
		public static extern uint LsaConnectUntrusted([Out] out IntPtr lsaHandle);

		/// <summary>
		/// packageName is passed by reference, so its Buffer must point to unmanaged memory that
		/// stays valid for the whole call.
		/// </summary>
		[DllImport("secur32.dll", EntryPoint = "LsaLookupAuthenticationPackage")]
		public static extern uint LsaLookupAuthenticationPackage([In] IntPtr lsaHandle, [In] ref LSA_STRING packageName, [Out] out uint authenticationPackage);

		[DllImport("secur32.dll", EntryPoint = "LsaDeregisterLogonProcess")]
		public static extern uint LsaDeregisterLogonProcess([In] IntPtr lsaHandle);
	}
}
