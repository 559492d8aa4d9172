/*
 * Declares the interface through which the logon UI hands a provider the array of users to show.
 * The one method returns an HRESULT that callers must check.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace ZenveLin.Interop
{
	[ComImport]
	[TypeIdentifier]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	[Guid("095C1484-1C0C-4388-9C6D-500E61BF84BD")]
	public interface ICredentialProviderSetUserArray
	{
		[return: MarshalAs(UnmanagedType.Error)]
		[PreserveSig]
		[MethodImpl(MethodImplOptions.InternalCall)]
		int SetUserArray([In][MarshalAs(UnmanagedType.Interface)] ICredentialProviderUserArray users);
	}
}
