/*
 * Declares the Windows credential provider filter COM interface for managed code. Through
 * PreserveSig, each method returns its HRESULT as an int instead of throwing.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using ZenveLin.Interop;

namespace ZenveLin
{
    [ComImport]
    [SuppressUnmanagedCodeSecurity]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("A5DA53F9-D475-4080-A120-910C4A739880")]
    public interface ICredentialProviderFilterCorrected
    {
        /// <summary>
        /// The CLSID array and the allow array arrive as raw pointers to cProviders entries, so the
        /// implementation must read them and write the allow flags back itself, for example with
        /// PtrToGuidArray and WriteBoolArray.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Error)]
        int Filter([In] _CREDENTIAL_PROVIDER_USAGE_SCENARIO cpus, [In] uint dwFlags,
            [In] IntPtr
                rgclsidProviders,
                // Out because the caller requests what's allowed and gives us space to store that in
            [Out] [In] IntPtr
                rgbAllow, [In] uint cProviders);

        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Error)]
        int UpdateRemoteCredential([In] ref _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcsIn,
            out _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcsOut);
    }
}
