/*
 * Declares the managed view of the Windows credential provider events callback, which a credential
 * uses to push field changes (state, text, checkbox, bitmap, combo box items, submit button
 * placement, options) back to the logon UI. Each method returns its HRESULT as an int instead of
 * throwing, so callers must check it. Slots follow declaration order, so the base interface's
 * methods are declared again here ahead of the newer ones.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace ZenveLin.Interop
{
	/// <summary>
	/// The Guid must match the native interface ID, and members must stay in this order and count,
	/// because COM calls go by vtable position and not by name.
	/// </summary>
	[ComImport]
	[TypeIdentifier]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	[Guid("B53C00B6-9922-4B78-B1F4-DDFE774DC39B")]
	public interface ICredentialProviderCredentialEvents2 : ICredentialProviderCredentialEvents
	{
		/// <summary>
		/// Each call names the credential being updated and a field ID, which must be one of the
		/// IDs that credential describes to the logon UI.
		/// </summary>
		[PreserveSig]
		[MethodImpl(MethodImplOptions.InternalCall)]
		[return: MarshalAs(UnmanagedType.Error)]
		int SetFieldState([In][MarshalAs(UnmanagedType.Interface)] ICredentialProviderCredential pcpc, [In] uint dwFieldID, [In] _CREDENTIAL_PROVIDER_FIELD_STATE cpfs);

		[PreserveSig]
		[MethodImpl(MethodImplOptions.InternalCall)]
		[return: MarshalAs(UnmanagedType.Error)]
		int SetFieldInteractiveState([In][MarshalAs(UnmanagedType.Interface)] ICredentialProviderCredential pcpc, [In] uint dwFieldID, [In] _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE cpfis);

		[PreserveSig]
		[MethodImpl(MethodImplOptions.InternalCall)]
		[return: MarshalAs(UnmanagedType.Error)]
		int SetFieldString([In][MarshalAs(UnmanagedType.Interface)] ICredentialProviderCredential pcpc, [In] uint dwFieldID, [In][MarshalAs(UnmanagedType.LPWStr)] string psz);

		/// <summary>
		/// bChecked is a native BOOL, so zero means unchecked and any other value means checked.
		/// </summary>
		[PreserveSig]
		[MethodImpl(MethodImplOptions.InternalCall)]
		[return: MarshalAs(UnmanagedType.Error)]
		int SetFieldCheckbox([In][MarshalAs(UnmanagedType.Interface)] ICredentialProviderCredential pcpc, [In] uint dwFieldID, [In] int bChecked, [In][MarshalAs(UnmanagedType.LPWStr)] string pszLabel);

		/// <summary>
		/// hbmp is passed as a raw handle with no marshaling, so the managed side keeps
		/// responsibility for the bitmap's lifetime.
		/// </summary>
		[PreserveSig]
		[MethodImpl(MethodImplOptions.InternalCall)]
		[return: MarshalAs(UnmanagedType.Error)]
		int SetFieldBitmap([In][MarshalAs(UnmanagedType.Interface)] ICredentialProviderCredential pcpc, [In] uint dwFieldID, [In] IntPtr hbmp);

		[PreserveSig]
		[MethodImpl(MethodImplOptions.InternalCall)]
		[return: MarshalAs(UnmanagedType.Error)]
		int SetFieldComboBoxSelectedItem([In][MarshalAs(UnmanagedType.Interface)] ICredentialProviderCredential pcpc, [In] uint dwFieldID, [In] uint dwSelectedItem);

		[PreserveSig]
		[MethodImpl(MethodImplOptions.InternalCall)]
		[return: MarshalAs(UnmanagedType.Error)]
		int DeleteFieldComboBoxItem([In][MarshalAs(UnmanagedType.Interface)] ICredentialProviderCredential pcpc, [In] uint dwFieldID, [In] uint dwItem);

		[PreserveSig]
		[MethodImpl(MethodImplOptions.InternalCall)]
		[return: MarshalAs(UnmanagedType.Error)]
		int AppendFieldComboBoxItem([In][MarshalAs(UnmanagedType.Interface)] ICredentialProviderCredential pcpc, [In] uint dwFieldID, [In][MarshalAs(UnmanagedType.LPWStr)] string pszItem);

		[PreserveSig]
		[MethodImpl(MethodImplOptions.InternalCall)]
		[return: MarshalAs(UnmanagedType.Error)]
		int SetFieldSubmitButton([In][MarshalAs(UnmanagedType.Interface)] ICredentialProviderCredential pcpc, [In] uint dwFieldID, [In] uint dwAdjacentTo);

		/// <summary>
		/// The owner window comes back wrapped in a _RemotableHandle rather than as a plain IntPtr.
		/// </summary>
		[PreserveSig]
		[MethodImpl(MethodImplOptions.InternalCall)]
		[return: MarshalAs(UnmanagedType.Error)]
		int OnCreatingWindow([Out] out _RemotableHandle phwndOwner);

		/// <summary>
		/// BeginFieldUpdates and EndFieldUpdates are meant to be called as a pair around a group of
		/// field changes.
		/// </summary>
		[PreserveSig]
		[MethodImpl(MethodImplOptions.InternalCall)]
		[return: MarshalAs(UnmanagedType.Error)]
		int BeginFieldUpdates();

		[PreserveSig]
		[MethodImpl(MethodImplOptions.InternalCall)]
		[return: MarshalAs(UnmanagedType.Error)]
		int EndFieldUpdates();

		/// <summary>
		/// This is the one method with a parameter named credential rather than pcpc; the
		/// marshaling is the same.
		/// </summary>
		[PreserveSig]
		[MethodImpl(MethodImplOptions.InternalCall)]
		[return: MarshalAs(UnmanagedType.Error)]
		int SetFieldOptions([In][MarshalAs(UnmanagedType.Interface)] ICredentialProviderCredential credential, [In] uint fieldID, [In] CREDENTIAL_PROVIDER_CREDENTIAL_FIELD_OPTIONS options);
	}
}
