/*
 * Lays out a packed credential for the logon UI: an authentication package number, the provider's
 * class ID, and cbSerialization bytes at rgbSerialization.
 */
using System;
using System.Runtime.InteropServices;

namespace ZenveLin.Interop
{
	[TypeIdentifier("D545DB01-E522-4A63-AF83-D8DDF954004F", "ZenveLin.Interop._CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION")]
	[StructLayout(LayoutKind.Sequential, Pack = 8)]
	public struct _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION
	{
		public uint ulAuthenticationPackage;

		public Guid clsidCredentialProvider;

		public uint cbSerialization;

		public IntPtr rgbSerialization;
	}
}
