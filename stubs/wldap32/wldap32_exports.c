/*
 * Stands in for Windows' wldap32.dll on Linux: the functions ValdaTec's Wldap32Externals imports, with Windows' names,
 * calling shapes and structure layouts (winldap.h). The work is done in wldap32_core.c over OpenLDAP's libldap.
 * Several names (ldap_connect, ldap_msgfree, ber_free, ...) are also libldap's: the version script (wldap32.map) gives
 * these their own version, so libldap keeps calling its own functions and Mono finds these ones.
 */
#include "wldap32.h"

WL_API void *ldap_initW(const wchar16 *hostName, uint32_t portNumber) { return wl_init(hostName, portNumber); }
WL_API uint32_t LdapGetLastError(void) { return wl_get_last_error(); }
WL_API uint32_t ldap_connect(void *ld, wtimeval *timeout) { return wl_connect(ld, timeout); }
WL_API uint32_t ldap_bind_sW(void *ld, const wchar16 *dn, const wchar16 *cred, uint32_t method) { return wl_bind(ld, dn, cred, method); }
WL_API uint32_t ldap_unbind_s(void *ld) { return wl_unbind(ld); }
WL_API uint32_t ldap_set_optionW(void *ld, uint32_t option, const void *invalue) { return wl_set_option(ld, option, invalue, 1); }
WL_API uint32_t ldap_set_option(void *ld, uint32_t option, const void *invalue) { return wl_set_option(ld, option, invalue, 0); }
WL_API uint32_t ldap_get_optionW(void *ld, uint32_t option, void *outvalue) { return wl_get_option(ld, option, outvalue); }

WL_API uint32_t ldap_add_ext_sW(void *ld, const wchar16 *dn, wmod **attrs, wcontrol **serverControls, wcontrol **clientControls)
{
    return wl_add(ld, dn, attrs, serverControls, clientControls);
}

WL_API uint32_t ldap_modify_ext_sW(void *ld, const wchar16 *dn, wmod **mods, wcontrol **serverControls, wcontrol **clientControls)
{
    return wl_modify(ld, dn, mods, serverControls, clientControls);
}

WL_API uint32_t ldap_delete_ext_sW(void *ld, const wchar16 *dn, wcontrol **serverControls, wcontrol **clientControls)
{
    return wl_delete(ld, dn, serverControls, clientControls);
}

WL_API uint32_t ldap_rename_ext_sW(void *ld, const wchar16 *dn, const wchar16 *newRdn, const wchar16 *newParent, int deleteOldRdn,
                                   wcontrol **serverControls, wcontrol **clientControls)
{
    return wl_rename(ld, dn, newRdn, newParent, deleteOldRdn, serverControls, clientControls);
}

WL_API uint32_t ldap_search_ext_sW(void *ld, const wchar16 *base, uint32_t scope, const wchar16 *filter, wchar16 **attrs,
                                   uint32_t attrsOnly, wcontrol **serverControls, wcontrol **clientControls, wtimeval *timeout,
                                   uint32_t sizeLimit, void **res)
{
    return wl_search(ld, base, scope, filter, attrs, attrsOnly, serverControls, clientControls, timeout, sizeLimit, res);
}

WL_API void *ldap_search_init_pageW(void *ld, const wchar16 *base, uint32_t scope, const wchar16 *filter, wchar16 **attrs,
                                    uint32_t attrsOnly, wcontrol **serverControls, wcontrol **clientControls,
                                    uint32_t pageTimeLimit, uint32_t totalSizeLimit, void *sortKeys)
{
    return wl_search_init_page(ld, base, scope, filter, attrs, attrsOnly, serverControls, clientControls, pageTimeLimit,
                               totalSizeLimit, sortKeys);
}

WL_API uint32_t ldap_get_next_page_s(void *ld, void *searchHandle, wtimeval *timeout, uint32_t pageSize, uint32_t *totalCount, void **results)
{
    return wl_get_next_page(ld, searchHandle, timeout, pageSize, totalCount, results);
}

WL_API uint32_t ldap_search_abandon_page(void *ld, void *searchBlock) { return wl_abandon_page(ld, searchBlock); }
WL_API void *ldap_first_entry(void *ld, void *res) { return wl_first_entry(ld, res); }
WL_API void *ldap_next_entry(void *ld, void *entry) { return wl_next_entry(ld, entry); }
WL_API wchar16 *ldap_get_dnW(void *ld, void *entry) { return wl_get_dn(ld, entry); }
WL_API wchar16 *ldap_first_attributeW(void *ld, void *entry, void **ber) { return wl_first_attribute(ld, entry, ber); }
WL_API wchar16 *ldap_next_attributeW(void *ld, void *entry, void *ber) { return wl_next_attribute(ld, entry, ber); }
WL_API wberval **ldap_get_values_lenW(void *ld, void *entry, const wchar16 *attr) { return wl_get_values_len(ld, entry, attr); }
WL_API uint32_t ldap_count_values_len(wberval **vals) { return wl_count_values_len(vals); }
WL_API uint32_t ldap_value_free_len(wberval **vals) { return wl_value_free_len(vals); }
WL_API void ldap_memfreeW(void *block) { wl_memfree(block); }
WL_API void ber_free(void *ber, int freebuf) { wl_ber_free(ber, freebuf); }

WL_API uint32_t ldap_parse_resultW(void *ld, void *res, uint32_t *returnCode, wchar16 **matchedDNs, wchar16 **errorMessage,
                                   wchar16 ***referrals, wcontrol ***serverControls, unsigned char freeIt)
{
    return wl_parse_result(ld, res, returnCode, matchedDNs, errorMessage, referrals, serverControls, freeIt);
}

WL_API uint32_t ldap_value_freeW(wchar16 **vals) { return wl_value_free(vals); }
WL_API uint32_t ldap_controls_freeW(wcontrol **controls) { return wl_controls_free(controls); }
WL_API uint32_t ldap_msgfree(void *res) { return wl_msgfree(res); }
WL_API const wchar16 *ldap_err2stringW(uint32_t err) { return wl_err2string(err); }
WL_API uint32_t LdapMapErrorToWin32(uint32_t ldapError) { return wl_map_error_to_win32(ldapError); }
