using System;
using System.Runtime.InteropServices;

namespace ZenveLin.Interop
{
    /// <summary>
    /// Declaration order fixes the vtable slots after the three IUnknown slots, so these methods
    /// must stay in this order, and the Guid must match the native interface ID. The events object
    /// reaches a credential through ICredentialProviderCredential.Advise. Each call passes the
    /// credential itself as pcpc so the host can tell which tile the change belongs to. Because of
    /// PreserveSig, results come back as HRESULT ints rather than exceptions, so a failed update
    /// goes unnoticed unless the returned value is checked. bChecked is a Win32 BOOL carried as
    /// int, and hbmp is a raw IntPtr, so the signature says nothing about who owns the bitmap
    /// handle.
    /// </summary>
    [ComImport]
    [Guid("FA6FA76B-66B7-4B11-95F1-86171118E816")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    // This interface is provied by LogonUI and the calling credential provider. This interface is called by the calling credential provider to update the state of fields within its user tile
    public interface ICredentialProviderCredentialEvents
    {
        // Called by a credential when a requires a UI state change which might iclude user interface layout changes or invalidation of credentials.
        [PreserveSig]
        [return: MarshalAs(UnmanagedType.Error)]
        int SetFieldState([In, MarshalAs(UnmanagedType.Interface)] Interop.ICredentialProviderCredential pcpc, [In] UInt32 dwFieldID, [In] _CREDENTIAL_PROVIDER_FIELD_STATE cpfs);

        // Called by a credential when the interactive state changes
        [PreserveSig]
        [return: MarshalAs(UnmanagedType.Error)]
        int SetFieldInteractiveState([In, MarshalAs(UnmanagedType.Interface)] Interop.ICredentialProviderCredential pcpc, [In] UInt32 dwFieldID, [In] _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE cpfis);

        // Called by a credential when the label should be updated
        [PreserveSig]
        [return: MarshalAs(UnmanagedType.Error)]
        int SetFieldString([In, MarshalAs(UnmanagedType.Interface)] Interop.ICredentialProviderCredential pcpc, [In] UInt32 dwFieldID, [In, MarshalAs(UnmanagedType.LPWStr)] string psz);

        // Called by a credential when the state of a checkbox should change
        [PreserveSig]
        [return: MarshalAs(UnmanagedType.Error)]
        int SetFieldCheckbox([In, MarshalAs(UnmanagedType.Interface)] Interop.ICredentialProviderCredential pcpc, [In] UInt32 dwFieldID, [In] int bChecked, [In,MarshalAs(UnmanagedType.LPWStr)] string pszLabel);

        // Called by a credential when the bitmap should change
        [PreserveSig]
        [return: MarshalAs(UnmanagedType.Error)]
        int SetFieldBitmap([In, MarshalAs(UnmanagedType.Interface)] Interop.ICredentialProviderCredential pcpc, [In] UInt32 dwFieldID, [In] IntPtr hbmp);

        // Called by a credential when the selected item should change
        [PreserveSig]
        [return: MarshalAs(UnmanagedType.Error)]
        int SetFieldComboBoxSelectedItem([In, MarshalAs(UnmanagedType.Interface)] Interop.ICredentialProviderCredential pcpc, [In] UInt32 dwFieldID, [In] UInt32 dwSelectedItem);

        // Called by a credential when an item needs to be deleted. This item cannot be the currently selected item
        [PreserveSig]
        [return: MarshalAs(UnmanagedType.Error)]
        int DeleteFieldComboBoxItem([In, MarshalAs(UnmanagedType.Interface)] Interop.ICredentialProviderCredential pcpc, [In] UInt32 dwFieldID, [In] UInt32 dwItem);

        // Called by a credential when an item needs to be appended to an existing combobox
        [PreserveSig]
        [return: MarshalAs(UnmanagedType.Error)]
        int AppendFieldComboBoxItem([In, MarshalAs(UnmanagedType.Interface)] Interop.ICredentialProviderCredential pcpc, [In] UInt32 dwFieldID, [In,MarshalAs(UnmanagedType.LPWStr)] string pszItem);

        // Called by a credential when the submit button should be placed next to a field with a particular field ID
        [PreserveSig]
        [return: MarshalAs(UnmanagedType.Error)]
        int SetFieldSubmitButton([In,MarshalAs(UnmanagedType.Interface)] Interop.ICredentialProviderCredential pcpc, [In] UInt32 dwFieldID, [In] UInt32 dwAdjacentTo);

        // Called by a credential when it needs to hide itself, or transient credential, when some pre-logon action is being taken that requires the credential provider no longer be displayed.
        [PreserveSig]
        [return: MarshalAs(UnmanagedType.Error)]
        int OnCreatingWindow(out _RemotableHandle phwndOwner);
    }
}
