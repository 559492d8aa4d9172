/*
 * Declares the Windows credential provider COM interface so that managed code can implement it or
 * call a native provider. PreserveSig keeps each HRESULT as an int return value. The methods must
 * stay in this order because COM calls them by vtable position.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace ZenveLin.Interop
{
    [ComImport]
    [TypeIdentifier]
    [GuidAttribute("D27C3481-5A1C-45B2-8AAA-C20EBBE8229E")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ICredentialProvider
    {
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Error)]
        int SetUsageScenario([In] _CREDENTIAL_PROVIDER_USAGE_SCENARIO cpus, [In] uint dwFlags);

        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Error)]
        int SetSerialization([In] ref _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcs);

        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Error)]
        int Advise([In] [MarshalAs(UnmanagedType.Interface)] ICredentialProviderEvents pcpe,
            [In] ulong upAdviseContext);

        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Error)]
        int UnAdvise();

        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Error)]
        int GetFieldDescriptorCount(out uint pdwCount);

        /// <summary>
        /// ppcpfd is a raw pointer, so the field descriptor is marshalled by hand rather than by
        /// the runtime.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Error)]
        int GetFieldDescriptorAt([In] uint dwIndex, [Out] IntPtr ppcpfd);

        /// <summary>
        /// pbAutoLogonWithDefault is a Win32 BOOL carried as an int, where any non-zero value means
        /// true.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Error)]
        int GetCredentialCount(out uint pdwCount, out uint pdwDefault, out int pbAutoLogonWithDefault);

        /// <summary>
        /// dwIndex must be below the count reported by GetCredentialCount.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Error)]
        int GetCredentialAt([In] uint dwIndex, [Out] [MarshalAs(UnmanagedType.Interface)] out ICredentialProviderCredential ppcpc);
    }
}
