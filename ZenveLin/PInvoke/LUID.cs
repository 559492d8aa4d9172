/*
 * 64-bit locally unique identifier split into an unsigned low half and a signed high half.
 */
using System.Runtime.InteropServices;

namespace ZenveLin.PInvoke
{
	public struct LUID
	{
		[MarshalAs(UnmanagedType.U4)]
		public uint LowPart;

		[MarshalAs(UnmanagedType.I4)]
		public int HighPart;
	}
}
