using System;
using System.Runtime.InteropServices;

namespace ValdaTec.PInvoke.Wldap32
{
    /// <summary>
    /// Functions of the Windows LDAP client library (wldap32.dll). All of them use the cdecl calling convention.
    /// </summary>
    [ComVisible(false)]
    public static class Wldap32Externals
    {
        private const string LibraryName = "wldap32.dll";

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "ldap_initW", SetLastError = true)]
        public static extern IntPtr ldap_initW([MarshalAs(UnmanagedType.LPWStr)] string hostName, uint portNumber);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LdapGetLastError")]
        public static extern uint LdapGetLastError();

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ldap_connect")]
        public static extern uint ldap_connect(IntPtr ld, ref Wldap32Types.LDAP_TIMEVAL timeout);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "ldap_bind_sW")]
        public static extern uint ldap_bind_sW(IntPtr ld, [MarshalAs(UnmanagedType.LPWStr)] string dn, [MarshalAs(UnmanagedType.LPWStr)] string cred, uint method);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ldap_unbind_s")]
        public static extern uint ldap_unbind_s(IntPtr ld);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ldap_set_optionW")]
        public static extern uint ldap_set_optionW(IntPtr ld, uint option, IntPtr invalue);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ldap_set_option")]
        public static extern uint ldap_set_option(IntPtr ld, uint option, ref uint invalue);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ldap_get_optionW")]
        public static extern uint ldap_get_optionW(IntPtr ld, uint option, out IntPtr outvalue);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "ldap_add_ext_sW")]
        public static extern uint ldap_add_ext_sW(IntPtr ld, [MarshalAs(UnmanagedType.LPWStr)] string dn, IntPtr attrs, IntPtr serverControls, IntPtr clientControls);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "ldap_modify_ext_sW")]
        public static extern uint ldap_modify_ext_sW(IntPtr ld, [MarshalAs(UnmanagedType.LPWStr)] string dn, IntPtr mods, IntPtr serverControls, IntPtr clientControls);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "ldap_delete_ext_sW")]
        public static extern uint ldap_delete_ext_sW(IntPtr ld, [MarshalAs(UnmanagedType.LPWStr)] string dn, IntPtr serverControls, IntPtr clientControls);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "ldap_rename_ext_sW")]
        public static extern uint ldap_rename_ext_sW(IntPtr ld, [MarshalAs(UnmanagedType.LPWStr)] string dn, [MarshalAs(UnmanagedType.LPWStr)] string newRdn, [MarshalAs(UnmanagedType.LPWStr)] string newParent, int deleteOldRdn, IntPtr serverControls, IntPtr clientControls);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "ldap_search_ext_sW")]
        public static extern uint ldap_search_ext_sW(IntPtr ld, [MarshalAs(UnmanagedType.LPWStr)] string searchBase, uint scope, [MarshalAs(UnmanagedType.LPWStr)] string filter, IntPtr attrs, uint attrsOnly, IntPtr serverControls, IntPtr clientControls, ref Wldap32Types.LDAP_TIMEVAL timeout, uint sizeLimit, out IntPtr res);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "ldap_search_init_pageW")]
        public static extern IntPtr ldap_search_init_pageW(IntPtr ld, [MarshalAs(UnmanagedType.LPWStr)] string searchBase, uint scope, [MarshalAs(UnmanagedType.LPWStr)] string filter, IntPtr attrs, uint attrsOnly, IntPtr serverControls, IntPtr clientControls, uint pageTimeLimit, uint totalSizeLimit, IntPtr sortKeys);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ldap_get_next_page_s")]
        public static extern uint ldap_get_next_page_s(IntPtr ld, IntPtr searchHandle, ref Wldap32Types.LDAP_TIMEVAL timeout, uint pageSize, out uint totalCount, out IntPtr results);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ldap_search_abandon_page")]
        public static extern uint ldap_search_abandon_page(IntPtr ld, IntPtr searchBlock);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ldap_first_entry")]
        public static extern IntPtr ldap_first_entry(IntPtr ld, IntPtr res);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ldap_next_entry")]
        public static extern IntPtr ldap_next_entry(IntPtr ld, IntPtr entry);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ldap_get_dnW")]
        public static extern IntPtr ldap_get_dnW(IntPtr ld, IntPtr entry);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ldap_first_attributeW")]
        public static extern IntPtr ldap_first_attributeW(IntPtr ld, IntPtr entry, out IntPtr ber);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ldap_next_attributeW")]
        public static extern IntPtr ldap_next_attributeW(IntPtr ld, IntPtr entry, IntPtr ber);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "ldap_get_values_lenW")]
        public static extern IntPtr ldap_get_values_lenW(IntPtr ld, IntPtr entry, [MarshalAs(UnmanagedType.LPWStr)] string attr);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ldap_count_values_len")]
        public static extern uint ldap_count_values_len(IntPtr vals);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ldap_value_free_len")]
        public static extern uint ldap_value_free_len(IntPtr vals);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ldap_memfreeW")]
        public static extern void ldap_memfreeW(IntPtr block);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ber_free")]
        public static extern void ber_free(IntPtr ber, int freebuf);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ldap_parse_resultW")]
        public static extern uint ldap_parse_resultW(IntPtr ld, IntPtr res, out uint returnCode, out IntPtr matchedDNs, out IntPtr errorMessage, out IntPtr referrals, out IntPtr serverControls, [MarshalAs(UnmanagedType.U1)] bool freeIt);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ldap_value_freeW")]
        public static extern uint ldap_value_freeW(IntPtr vals);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ldap_controls_freeW")]
        public static extern uint ldap_controls_freeW(IntPtr controls);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ldap_msgfree")]
        public static extern uint ldap_msgfree(IntPtr res);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ldap_err2stringW")]
        public static extern IntPtr ldap_err2stringW(uint err);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LdapMapErrorToWin32")]
        public static extern uint LdapMapErrorToWin32(uint ldapError);
    }
}
