/*
 * Declares the callback a provider uses to tell the logon UI that its set of credentials changed.
 * upAdviseContext is passed back as the caller supplied it.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace ZenveLin.Interop
{
	[ComImport]
	[TypeIdentifier]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	[Guid("34201E5A-A787-41A3-A5A4-BD6DCF2A854E")]
	public interface ICredentialProviderEvents
	{
		[MethodImpl(MethodImplOptions.InternalCall)]
		[return: MarshalAs(UnmanagedType.Error)]
		[PreserveSig]
		int CredentialsChanged([In] ulong upAdviseContext);
	}
}
