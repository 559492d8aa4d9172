/*
 * A 4-byte union: hInproc and hRemote both sit at offset 0, so writing either one overwrites the
 * other.
 */
using System.Runtime.InteropServices;

namespace ZenveLin.Interop
{
	[TypeIdentifier("D545DB01-E522-4A63-AF83-D8DDF954004F", "ZenveLin.Interop.__MIDL_IWinTypes_0009")]
	[StructLayout(LayoutKind.Explicit, Pack = 4, Size = 4)]
	public struct __MIDL_IWinTypes_0009
	{
		[FieldOffset(0)]
		public int hInproc;

		[FieldOffset(0)]
		public int hRemote;
	}
}
