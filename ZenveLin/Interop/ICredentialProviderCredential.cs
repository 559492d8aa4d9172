using System;
using System.Runtime.InteropServices;
using System.Security;

namespace ZenveLin.Interop
{
    /// <summary>
    /// The runtime maps calls to this interface by declaration order, not by name. Each method is a
    /// vtable slot after the three IUnknown slots, so reordering, adding or removing a member sends
    /// every later call to a different native method. The Guid must equal the native interface ID,
    /// or QueryInterface for it fails. PreserveSig keeps each HRESULT as the returned int instead
    /// of turning failures into exceptions. A caller has to test that value itself, and an
    /// implementation can report failure only through it. Flags such as pbAutoLogon and pbChecked
    /// are Win32 BOOL values carried as int: zero is false and any other value is true. Strings
    /// marked LPWStr cross as null-terminated UTF-16 pointers. For out strings the marshaler
    /// allocates the native copy with the COM task allocator, and the receiving side frees it.
    /// </summary>
    [ComImport]
    [Guid("63913A93-40C1-481A-818D-4072FF8C70CC")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    // Provides per-user authentication via a single logon tile
    // Every enumerated tile has a corresponding ICredentialProviderCredential interface that is used to manage that tile
    public interface ICredentialProviderCredential
    {
        // Advise the credential of the events it may raise
        [PreserveSig]
        [return: MarshalAs(UnmanagedType.Error)]
        int Advise([In, MarshalAs(UnmanagedType.Interface)] ICredentialProviderCredentialEvents pcpce);

        // Stop advising the credential of often it may raise events
        [PreserveSig]
        [return: MarshalAs(UnmanagedType.Error)]
        int UnAdvise();

        // Called when the tile is selected
        // we can optionally perform autologon by returning pbAutoLogon = true
        [PreserveSig]
        [return: MarshalAs(UnmanagedType.Error)]
        int SetSelected(out int pbAutoLogon);

        // Called when the tilt is deselected. Useful to clear a password when deselected.
        [PreserveSig]
        [return: MarshalAs(UnmanagedType.Error)]
        int SetDeselected();

        // Get info for a particular field of a tile. Called to enumerate all tiles, to dispaly user tiles, and when tiles are added
        [PreserveSig]
        [return: MarshalAs(UnmanagedType.Error)]
        int GetFieldState([In] UInt32 dwFieldID, out _CREDENTIAL_PROVIDER_FIELD_STATE pcpfs, out _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE pcpfis);

        // Sets ppsz to the string context for the label of a field
        [PreserveSig]
        [return: MarshalAs(UnmanagedType.Error)]
        int GetStringValue([In] UInt32 dwFieldID, [MarshalAs(UnmanagedType.LPWStr)] out string ppsz);

        // Gets the image to show in the user tile
        [PreserveSig]
        [return: MarshalAs(UnmanagedType.Error)]
        int GetBitmapValue([In] UInt32 dwFieldID, out IntPtr phbmp);

        // Called to query a checkbox field
        [PreserveSig]
        [return: MarshalAs(UnmanagedType.Error)]
        int GetCheckboxValue([In] UInt32 dwFieldID, out int pbChecked, [MarshalAs(UnmanagedType.LPWStr)] out string ppszLabel);

        // Called to get the submit button
        [PreserveSig]
        [return: MarshalAs(UnmanagedType.Error)]
        int GetSubmitButtonValue([In] UInt32 dwFieldID, out UInt32 pdwAdjacentTo);

        // Called to get the list of items in a combobox
        [PreserveSig]
        [return: MarshalAs(UnmanagedType.Error)]
        int GetComboBoxValueCount([In] UInt32 dwFieldID, out UInt32 pcItems, out UInt32 pdwSelectedItem);

        // Called to get the text for an item in a combobox, given its index
        [PreserveSig]
        [return: MarshalAs(UnmanagedType.Error)]
        int GetComboBoxValueAt([In] UInt32 dwFieldID, UInt32 dwItem, [MarshalAs(UnmanagedType.LPWStr)] out string ppszItem);

        // Sets the value of a field which can accept a string as a value
        [PreserveSig]
        [return: MarshalAs(UnmanagedType.Error)]
        int SetStringValue([In] UInt32 dwFieldID, [In, MarshalAs(UnmanagedType.LPWStr)] string psz);

        // Sets the value of a checkbox
        [PreserveSig]
        [return: MarshalAs(UnmanagedType.Error)]
        int SetCheckboxValue([In] UInt32 dwFieldID, [In] int bChecked);

        // Sets the selected item within a combobox field
        [PreserveSig]
        [return: MarshalAs(UnmanagedType.Error)]
        int SetComboBoxSelectedValue([In] UInt32 dwFieldID, [In] UInt32 dwSelectedItem);

        // Called when a command link has been clicked
        [PreserveSig]
        [return: MarshalAs(UnmanagedType.Error)]
        int CommandLinkClicked([In] UInt32 dwFieldID);

        // Retrieves the packed, serialized authentication buffer that will be sent to LogonUI
        [PreserveSig]
        [return: MarshalAs(UnmanagedType.Error)]
        int GetSerialization(out _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE pcpgsr, out _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcs, [MarshalAs(UnmanagedType.LPWStr)] out string ppszOptionalStatusText, out _CREDENTIAL_PROVIDER_STATUS_ICON pcpsiOptionalStatusIcon);

        // Called at the end of a logon attempt to report the status of the logon.
        [PreserveSig]
        [return: MarshalAs(UnmanagedType.Error)]
        int ReportResult([In] Int32 ntsStatus, [In] Int32 ntsSubstatus, [MarshalAs(UnmanagedType.LPWStr)] out string ppszOptionalStatusText, out _CREDENTIAL_PROVIDER_STATUS_ICON pcpsiOptionalStatusIcon);
    }

    /// <summary>
    /// In a ComImport interface, the vtable holds only the members declared in its own body, so the
    /// methods inherited from ICredentialProviderCredential add no slots. That is why the base
    /// methods are declared again here. They must keep exactly the base order, so that slots 3 to
    /// 19 match, with GetUserSid after them in slot 20. A member added, dropped or moved in either
    /// interface must be changed the same way in the other, or calls through one of them reach the
    /// wrong method. The redeclared members hide the inherited ones with the same signature. One
    /// public method in an implementing class satisfies both declarations. The Guid is this
    /// interface's own ID, separate from the base one.
    /// </summary>
    [ComImport]
    [Guid("FD672C54-40EA-4D6E-9B49-CFB1A7507BD7")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    // Provides per-user authentication via a single logon tile
    // Every enumerated tile has a corresponding ICredentialProviderCredential interface that is used to manage that tile
    public interface ICredentialProviderCredential2: ICredentialProviderCredential
    {
        // ICredentialProviderCredential methods copied here since this seems to work better than relying on inheriting properly. Also makes it easier to copy and past the inherited functions for the non-interop .NET interfaces

        // Advise the credential of the events it may raise
        [PreserveSig]
        [return: MarshalAs(UnmanagedType.Error)]
        int Advise([In, MarshalAs(UnmanagedType.Interface)] ICredentialProviderCredentialEvents pcpce);

        // Stop advising the credential of often it may raise events
        [PreserveSig]
        [return: MarshalAs(UnmanagedType.Error)]
        int UnAdvise();

        // Called when the tile is selected
        // we can optionally perform autologon by returning pbAutoLogon = true
        [PreserveSig]
        [return: MarshalAs(UnmanagedType.Error)]
        int SetSelected(out int pbAutoLogon);

        // Called when the tilt is deselected. Useful to clear a password when deselected.
        [PreserveSig]
        [return: MarshalAs(UnmanagedType.Error)]
        int SetDeselected();

        // Get info for a particular field of a tile. Called to enumerate all tiles, to dispaly user tiles, and when tiles are added
        [PreserveSig]
        [return: MarshalAs(UnmanagedType.Error)]
        int GetFieldState([In] UInt32 dwFieldID, out _CREDENTIAL_PROVIDER_FIELD_STATE pcpfs, out _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE pcpfis);

        // Sets ppsz to the string context for the label of a field
        [PreserveSig]
        [return: MarshalAs(UnmanagedType.Error)]
        int GetStringValue([In] UInt32 dwFieldID, [MarshalAs(UnmanagedType.LPWStr)] out string ppsz);

        // Gets the image to show in the user tile
        [PreserveSig]
        [return: MarshalAs(UnmanagedType.Error)]
        int GetBitmapValue([In] UInt32 dwFieldID, out IntPtr phbmp);

        // Called to query a checkbox field
        [PreserveSig]
        [return: MarshalAs(UnmanagedType.Error)]
        int GetCheckboxValue([In] UInt32 dwFieldID, out int pbChecked, [MarshalAs(UnmanagedType.LPWStr)] out string ppszLabel);

        // Called to get the submit button
        [PreserveSig]
        [return: MarshalAs(UnmanagedType.Error)]
        int GetSubmitButtonValue([In] UInt32 dwFieldID, out UInt32 pdwAdjacentTo);

        // Called to get the list of items in a combobox
        [PreserveSig]
        [return: MarshalAs(UnmanagedType.Error)]
        int GetComboBoxValueCount([In] UInt32 dwFieldID, out UInt32 pcItems, out UInt32 pdwSelectedItem);

        // Called to get the text for an item in a combobox, given its index
        [PreserveSig]
        [return: MarshalAs(UnmanagedType.Error)]
        int GetComboBoxValueAt([In] UInt32 dwFieldID, UInt32 dwItem, [MarshalAs(UnmanagedType.LPWStr)] out string ppszItem);

        // Sets the value of a field which can accept a string as a value
        [PreserveSig]
        [return: MarshalAs(UnmanagedType.Error)]
        int SetStringValue([In] UInt32 dwFieldID, [In, MarshalAs(UnmanagedType.LPWStr)] string psz);

        // Sets the value of a checkbox
        [PreserveSig]
        [return: MarshalAs(UnmanagedType.Error)]
        int SetCheckboxValue([In] UInt32 dwFieldID, [In] int bChecked);

        // Sets the selected item within a combobox field
        [PreserveSig]
        [return: MarshalAs(UnmanagedType.Error)]
        int SetComboBoxSelectedValue([In] UInt32 dwFieldID, [In] UInt32 dwSelectedItem);

        // Called when a command link has been clicked
        [PreserveSig]
        [return: MarshalAs(UnmanagedType.Error)]
        int CommandLinkClicked([In] UInt32 dwFieldID);

        // Retrieves the packed, serialized authentication buffer that will be sent to LogonUI
        [PreserveSig]
        [return: MarshalAs(UnmanagedType.Error)]
        int GetSerialization(out _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE pcpgsr, out _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcs, [MarshalAs(UnmanagedType.LPWStr)] out string ppszOptionalStatusText, out _CREDENTIAL_PROVIDER_STATUS_ICON pcpsiOptionalStatusIcon);

        // Called at the end of a logon attempt to report the status of the logon.
        [PreserveSig]
        [return: MarshalAs(UnmanagedType.Error)]
        int ReportResult([In] Int32 ntsStatus, [In] Int32 ntsSubstatus, [MarshalAs(UnmanagedType.LPWStr)] out string ppszOptionalStatusText, out _CREDENTIAL_PROVIDER_STATUS_ICON pcpsiOptionalStatusIcon);

        // Called to get the user sid associated with this credential
        [PreserveSig]
        [return: MarshalAs(UnmanagedType.Error)]
        int GetUserSid([MarshalAs(UnmanagedType.LPWStr)] out string sid);
    }
}
