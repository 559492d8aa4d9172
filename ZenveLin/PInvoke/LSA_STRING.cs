/*
 * Counted string for LSA calls. Length is in bytes, and Buffer points to unmanaged memory.
 */
using System;
using System.Runtime.InteropServices;

namespace ZenveLin.PInvoke
{
	[ComVisible(false)]
	public struct LSA_STRING
	{
		public ushort Length;

		public ushort MaximumLength;

		public IntPtr Buffer;
	}
}
