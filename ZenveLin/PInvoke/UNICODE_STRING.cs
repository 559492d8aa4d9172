/*
 * Counted UTF-16 string. Length and MaximumLength are byte counts, and Buffer points to unmanaged
 * memory.
 */
using System;
using System.Runtime.InteropServices;

namespace ZenveLin.PInvoke
{
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	public struct UNICODE_STRING
	{
		[MarshalAs(UnmanagedType.U2)]
		public ushort Length;

		[MarshalAs(UnmanagedType.U2)]
		public ushort MaximumLength;

		public IntPtr Buffer;
	}
}
