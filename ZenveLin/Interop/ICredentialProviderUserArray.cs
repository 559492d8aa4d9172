using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace ZenveLin.Interop
{
    /// <summary>
    /// The users LogonUI shows tiles for (credentialprovider.h). GetAccountOptions returns a
    /// CREDENTIAL_PROVIDER_ACCOUNT_OPTIONS value (CPAO_NONE = 0, CPAO_EMPTY_LOCAL = 1, CPAO_EMPTY_CONNECTED = 2);
    /// GetAt returns an ICredentialProviderUser.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("90C119AE-0F18-4520-A1F1-114366A40FE8")]
    public interface ICredentialProviderUserArray
    {
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Error)]
        int SetProviderFilter([In] ref Guid guidProviderToFilterTo);

        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Error)]
        int GetAccountOptions(out uint credentialProviderAccountOptions);

        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Error)]
        int GetCount(out uint userCount);

        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Error)]
        int GetAt([In] uint userIndex, [MarshalAs(UnmanagedType.IUnknown)] out object user);
    }
}
