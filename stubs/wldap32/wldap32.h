/*
 * Stands in for Windows' wldap32.dll (the Windows LDAP client, winldap.h) on Linux, over OpenLDAP's libldap.
 * Internal interface between wldap32_exports.c (the functions with Windows' names, shapes and structure layouts,
 * as ValdaTec's Wldap32Externals declares them) and wldap32_core.c (the work, done with libldap).
 * Strings cross the boundary as UTF-16 (what Mono passes for CharSet.Unicode).
 */
#ifndef WLDAP32_STANDIN_H
#define WLDAP32_STANDIN_H

#include <stdint.h>

#define WL_API __attribute__((visibility("default")))
#define WL_HIDDEN __attribute__((visibility("hidden")))

typedef uint16_t wchar16;

/* struct berval of winldap.h: a 32-bit length (ULONG), then the pointer. */
typedef struct wberval {
    uint32_t bv_len;
    char *bv_val;
} wberval;

/* LDAPControlW */
typedef struct wcontrol {
    wchar16 *ldctl_oid;
    wberval ldctl_value;
    unsigned char ldctl_iscritical;
} wcontrol;

/* LDAPModW */
typedef struct wmod {
    uint32_t mod_op;
    wchar16 *mod_type;
    void *mod_vals; /* wchar16 ** or, with LDAP_MOD_BVALUES, wberval ** */
} wmod;

/* struct l_timeval */
typedef struct wtimeval {
    int32_t tv_sec;
    int32_t tv_usec;
} wtimeval;

WL_HIDDEN void *wl_init(const wchar16 *hostName, uint32_t port);
WL_HIDDEN uint32_t wl_get_last_error(void);
WL_HIDDEN uint32_t wl_connect(void *ld, const wtimeval *timeout);
WL_HIDDEN uint32_t wl_bind(void *ld, const wchar16 *dn, const wchar16 *cred, uint32_t method);
WL_HIDDEN uint32_t wl_unbind(void *ld);
WL_HIDDEN uint32_t wl_set_option(void *ld, uint32_t option, const void *value, int valueIsPointerArg);
WL_HIDDEN uint32_t wl_get_option(void *ld, uint32_t option, void *outValue);
WL_HIDDEN uint32_t wl_add(void *ld, const wchar16 *dn, wmod **attrs, wcontrol **sctrls, wcontrol **cctrls);
WL_HIDDEN uint32_t wl_modify(void *ld, const wchar16 *dn, wmod **mods, wcontrol **sctrls, wcontrol **cctrls);
WL_HIDDEN uint32_t wl_delete(void *ld, const wchar16 *dn, wcontrol **sctrls, wcontrol **cctrls);
WL_HIDDEN uint32_t wl_rename(void *ld, const wchar16 *dn, const wchar16 *newRdn, const wchar16 *newParent, int deleteOldRdn,
                             wcontrol **sctrls, wcontrol **cctrls);
WL_HIDDEN uint32_t wl_search(void *ld, const wchar16 *base, uint32_t scope, const wchar16 *filter, wchar16 **attrs,
                             uint32_t attrsOnly, wcontrol **sctrls, wcontrol **cctrls, const wtimeval *timeout,
                             uint32_t sizeLimit, void **res);
WL_HIDDEN void *wl_search_init_page(void *ld, const wchar16 *base, uint32_t scope, const wchar16 *filter, wchar16 **attrs,
                                    uint32_t attrsOnly, wcontrol **sctrls, wcontrol **cctrls, uint32_t pageTimeLimit,
                                    uint32_t totalSizeLimit, void *sortKeys);
WL_HIDDEN uint32_t wl_get_next_page(void *ld, void *page, const wtimeval *timeout, uint32_t pageSize, uint32_t *totalCount,
                                    void **res);
WL_HIDDEN uint32_t wl_abandon_page(void *ld, void *page);
WL_HIDDEN void *wl_first_entry(void *ld, void *res);
WL_HIDDEN void *wl_next_entry(void *ld, void *entry);
WL_HIDDEN wchar16 *wl_get_dn(void *ld, void *entry);
WL_HIDDEN wchar16 *wl_first_attribute(void *ld, void *entry, void **ber);
WL_HIDDEN wchar16 *wl_next_attribute(void *ld, void *entry, void *ber);
WL_HIDDEN wberval **wl_get_values_len(void *ld, void *entry, const wchar16 *attr);
WL_HIDDEN uint32_t wl_count_values_len(wberval **vals);
WL_HIDDEN uint32_t wl_value_free_len(wberval **vals);
WL_HIDDEN void wl_memfree(void *block);
WL_HIDDEN void wl_ber_free(void *ber, int freebuf);
WL_HIDDEN uint32_t wl_parse_result(void *ld, void *res, uint32_t *returnCode, wchar16 **matchedDN, wchar16 **errorMessage,
                                   wchar16 ***referrals, wcontrol ***serverControls, unsigned char freeIt);
WL_HIDDEN uint32_t wl_value_free(wchar16 **vals);
WL_HIDDEN uint32_t wl_controls_free(wcontrol **controls);
WL_HIDDEN uint32_t wl_msgfree(void *res);
WL_HIDDEN const wchar16 *wl_err2string(uint32_t err);
WL_HIDDEN uint32_t wl_map_error_to_win32(uint32_t ldapError);

#endif
