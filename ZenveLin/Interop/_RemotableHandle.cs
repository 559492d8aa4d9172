/*
 * A remotable window handle: fContext tells which member of the union u holds the value.
 */
using System.Runtime.InteropServices;

namespace ZenveLin.Interop
{
	[TypeIdentifier("D545DB01-E522-4A63-AF83-D8DDF954004F", "ZenveLin.Interop._RemotableHandle")]
	[StructLayout(LayoutKind.Sequential, Pack = 4)]
	public struct _RemotableHandle
	{
		public int fContext;

		public __MIDL_IWinTypes_0009 u;
	}
}
