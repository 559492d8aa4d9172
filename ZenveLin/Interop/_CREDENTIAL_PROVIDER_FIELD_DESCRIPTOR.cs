/*
 * Describes one field of a credential tile: its ID, its control type, a label marshaled as a wide
 * string, and a type GUID.
 */
using System;
using System.Runtime.InteropServices;

namespace ZenveLin.Interop
{
	[TypeIdentifier("D545DB01-E522-4A63-AF83-D8DDF954004F", "ZenveLin.Interop._CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR")]
	[StructLayout(LayoutKind.Sequential, Pack = 8)]
	public struct _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR
	{
		public uint dwFieldID;

		public _CREDENTIAL_PROVIDER_FIELD_TYPE cpft;

		[MarshalAs(UnmanagedType.LPWStr)]
		public string pszLabel;

		public Guid guidFieldType;
	}
}
