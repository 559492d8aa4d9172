/*
 * Stands in for Windows' wldap32.dll (the Windows LDAP client) on Linux: the work behind wldap32_exports.c, done with
 * OpenLDAP's libldap against the directory server standing in for Active Directory (stubs/ad, slapd).
 *
 * What Active Directory does and slapd does not is mapped here onto plain LDAP:
 *  - search/delete/rename bases <GUID=hex32 or dashed> and <SID=S-1-5-...> (the entry is looked up by objectGUID, then
 *    by entryUUID, or by objectSid, below every naming context, and the operation runs on its DN);
 *  - objectGUID read back for entries that hold none (the 16 bytes in AD order derived from entryUUID), and filters
 *    on objectGUID also matching entryUUID;
 *  - whenChanged/whenCreated read back as AD's yyyyMMddHHmmss.0Z (from modifyTimestamp/createTimestamp when the
 *    entry holds none), distinguishedName read back from the entry's DN;
 *  - the tree-delete control 1.2.840.113556.1.4.805 (the subtree is deleted leaf-first);
 *  - the search-stats control 1.2.840.113556.1.4.970 and the domain-scope control 1.2.840.113556.1.4.1339 are not
 *    sent (slapd knows neither; no stats response control comes back);
 *  - entryTTL written on add or modify: the entry is made a dynamicObject and its time to live set with the
 *    refresh operation (RFC 2589, slapd's dds overlay);
 *  - paged search (ldap_search_init_page / ldap_get_next_page_s) with the simple paged results control (RFC 2696);
 *  - a host name that is the domain's name is located the way DsGetDcName does (GARSAVIA_AD_DOMAIN /
 *    GARSAVIA_AD_NETBIOS -> GARSAVIA_AD_HOST, port GARSAVIA_AD_PORT when set);
 *  - objectCategory: set on add from the object's class (CN=Container,CN=Schema,CN=Configuration,... as AD does), and
 *    the short names in filters, (objectCategory=person) etc., matched against the category's schema DN;
 *  - a negotiate bind without credentials is an anonymous simple bind.
 * Return codes are winldap.h's LDAP result codes; LdapGetLastError returns the calling thread's last one.
 */
#define _GNU_SOURCE
#include <ctype.h>
#include <errno.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/time.h>

#include <lber.h>
#include <ldap.h>

#include "wldap32.h"

/* libldap functions whose names this library also exports (with Windows' shapes): use libldap's own. */
__asm__(".symver ldap_connect,ldap_connect@OPENLDAP_2.5");
__asm__(".symver ldap_unbind_s,ldap_unbind_s@OPENLDAP_2.5");
__asm__(".symver ldap_set_option,ldap_set_option@OPENLDAP_2.5");
__asm__(".symver ldap_first_entry,ldap_first_entry@OPENLDAP_2.5");
__asm__(".symver ldap_next_entry,ldap_next_entry@OPENLDAP_2.5");
__asm__(".symver ldap_count_values_len,ldap_count_values_len@OPENLDAP_2.5");
__asm__(".symver ldap_value_free_len,ldap_value_free_len@OPENLDAP_2.5");
__asm__(".symver ber_free,ber_free@OPENLDAP_2.5");
__asm__(".symver ldap_msgfree,ldap_msgfree@OPENLDAP_2.5");

/* winldap.h values */
#define W_LDAP_SUCCESS 0x00
#define W_LDAP_NO_SUCH_ATTRIBUTE 0x10
#define W_LDAP_NO_SUCH_OBJECT 0x20
#define W_LDAP_OTHER 0x50
#define W_LDAP_LOCAL_ERROR 0x52
#define W_LDAP_PARAM_ERROR 0x59
#define W_LDAP_NO_MEMORY 0x5A
#define W_LDAP_NO_RESULTS_RETURNED 0x5E
#define W_LDAP_AUTH_METHOD_NOT_SUPPORTED 0x07

#define W_LDAP_OPT_REFERRALS 0x08
#define W_LDAP_OPT_PROTOCOL_VERSION 0x11
#define W_LDAP_OPT_HOST_NAME 0x30
#define W_LDAP_OPT_GETDSNAME_FLAGS 0x3D
#define W_LDAP_OPT_REFERRAL_CALLBACK 0x70
#define W_LDAP_OPT_AUTO_RECONNECT 0x91
#define W_LDAP_OPT_ENCRYPT 0x96

#define W_LDAP_AUTH_SIMPLE 0x80
#define W_LDAP_AUTH_NEGOTIATE 0x486
#define W_LDAP_MOD_BVALUES 0x80

#define OID_SEARCH_STATS "1.2.840.113556.1.4.970"
#define OID_DOMAIN_SCOPE "1.2.840.113556.1.4.1339"
#define OID_TREE_DELETE "1.2.840.113556.1.4.805"

#define SESSION_MAGIC 0x53534C57u
#define MSG_MAGIC 0x474D4C57u
#define PAGE_MAGIC 0x47504C57u
#define ITER_MAGIC 0x52494C57u

/* LDAP_REFERRAL_CALLBACK and its QUERYFORCONNECTION routine */
typedef struct wrefcallback {
    uint32_t SizeOfCallbacks;
    void *QueryForConnection;
    void *NotifyRoutine;
    void *DereferenceRoutine;
} wrefcallback;

typedef uint32_t (*query_for_connection_fn)(void *primary, void *referralFrom, wchar16 *newDn, char *hostName,
                                             uint32_t port, void *secAuthIdentity, void *currentUserToken, void **connectionToUse);

typedef struct wl_value {
    uint32_t len;
    char *data;
} wl_value;

typedef struct wl_attr {
    char *name;
    wl_value *vals;
    int nvals;
} wl_attr;

struct wl_msg;

typedef struct wl_entry {
    struct wl_msg *msg;
    int index;
    char *dn;
    wl_attr *attrs;
    int nattrs;
} wl_entry;

typedef struct wl_msg {
    uint32_t magic;
    int rc;
    char *matched;
    char *errmsg;
    char **referrals;
    LDAPControl **ctrls;
    wl_entry *entries;
    int nentries;
} wl_msg;

typedef struct wl_iter {
    uint32_t magic;
    int next;
} wl_iter;

typedef struct wl_session {
    uint32_t magic;
    pthread_mutex_t lock;
    LDAP *ld;
    char **hosts;
    int nhosts;
    int port;
    char *connected_host;
    wchar16 *connected_host_w;
    int version;
    uint32_t referrals;
    uint32_t dsflags;
    uint32_t encrypt;
    uint32_t autoreconnect;
    wrefcallback refcb;
    int has_refcb;
    int connect_timeout;
    int bound;
    char *bind_dn;
    char *bind_pw;
    size_t bind_pw_len;
    char **ncs;
    char *schema_nc;
} wl_session;

typedef struct wl_page {
    uint32_t magic;
    wl_session *s;
    char *base;
    int scope;
    char *filter;
    char **attrs;
    int attrs_all;
    int attrsonly;
    LDAPControl **sctrls;
    LDAPControl **cctrls;
    int timelimit;
    uint32_t sizelimit;
    struct berval *cookie;
    int done;
} wl_page;

static __thread uint32_t last_error;

static uint32_t set_last(uint32_t code)
{
    last_error = code;
    return code;
}

uint32_t wl_get_last_error(void)
{
    return last_error;
}

/* ---------- result codes ---------- */

static int win_code_defined(int c)
{
    return (c >= 0x00 && c <= 0x0E) || (c >= 0x10 && c <= 0x15) || (c >= 0x20 && c <= 0x24) || (c >= 0x30 && c <= 0x36) ||
           c == 0x3C || c == 0x3D || (c >= 0x40 && c <= 0x47) || c == 0x4C || (c >= 0x50 && c <= 0x61);
}

/* OpenLDAP result code -> winldap.h code (the client-side codes are negative in OpenLDAP, 0x51.. in winldap.h) */
static uint32_t map_rc(int rc)
{
    if (rc >= 0) return win_code_defined(rc) ? (uint32_t)rc : W_LDAP_OTHER;
    if (rc >= -17) return (uint32_t)(0x50 - rc);
    return W_LDAP_LOCAL_ERROR;
}

static int unmap_rc(uint32_t code)
{
    if (code >= 0x51 && code <= 0x61) return -(int)(code - 0x50);
    return (int)code;
}

/* ---------- strings ---------- */

static size_t w16len(const wchar16 *s)
{
    size_t n = 0;
    if (!s) return 0;
    while (s[n]) n++;
    return n;
}

static char *w16_to_utf8(const wchar16 *s)
{
    if (!s) return NULL;
    size_t n = w16len(s);
    char *out = malloc(n * 3 + 1);
    if (!out) return NULL;
    size_t o = 0;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c <= 0xDBFF && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] <= 0xDFFF) {
            c = 0x10000 + ((c - 0xD800) << 10) + (s[i + 1] - 0xDC00);
            i++;
        }
        if (c < 0x80) out[o++] = (char)c;
        else if (c < 0x800) {
            out[o++] = (char)(0xC0 | (c >> 6));
            out[o++] = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            out[o++] = (char)(0xE0 | (c >> 12));
            out[o++] = (char)(0x80 | ((c >> 6) & 0x3F));
            out[o++] = (char)(0x80 | (c & 0x3F));
        } else {
            out = realloc(out, n * 3 + 2 + o);
            out[o++] = (char)(0xF0 | (c >> 18));
            out[o++] = (char)(0x80 | ((c >> 12) & 0x3F));
            out[o++] = (char)(0x80 | ((c >> 6) & 0x3F));
            out[o++] = (char)(0x80 | (c & 0x3F));
        }
    }
    out[o] = 0;
    return out;
}

static wchar16 *utf8_to_w16n(const char *s, size_t n)
{
    if (!s) return NULL;
    wchar16 *out = malloc((n + 1) * sizeof(wchar16));
    if (!out) return NULL;
    size_t o = 0;
    const unsigned char *p = (const unsigned char *)s, *end = p + n;
    while (p < end) {
        uint32_t c = *p++;
        int extra = 0;
        if (c >= 0xF0) { c &= 0x07; extra = 3; }
        else if (c >= 0xE0) { c &= 0x0F; extra = 2; }
        else if (c >= 0xC0) { c &= 0x1F; extra = 1; }
        while (extra-- > 0 && p < end) c = (c << 6) | (*p++ & 0x3F);
        if (c >= 0x10000) {
            c -= 0x10000;
            out[o++] = (wchar16)(0xD800 + (c >> 10));
            out[o++] = (wchar16)(0xDC00 + (c & 0x3FF));
        } else out[o++] = (wchar16)c;
    }
    out[o] = 0;
    return out;
}

static wchar16 *utf8_to_w16(const char *s)
{
    return s ? utf8_to_w16n(s, strlen(s)) : NULL;
}

static char **w16_list_to_utf8(wchar16 **l)
{
    if (!l) return NULL;
    int n = 0;
    while (l[n]) n++;
    char **out = calloc(n + 1, sizeof(char *));
    for (int i = 0; i < n; i++) out[i] = w16_to_utf8(l[i]);
    return out;
}

static void free_list(char **l)
{
    if (!l) return;
    for (int i = 0; l[i]; i++) free(l[i]);
    free(l);
}

static int list_len(char **l)
{
    int n = 0;
    while (l && l[n]) n++;
    return n;
}

static int list_has(char **l, const char *name)
{
    for (int i = 0; l && l[i]; i++)
        if (strcasecmp(l[i], name) == 0) return 1;
    return 0;
}

static const char *env_or(const char *name, const char *def)
{
    const char *v = getenv(name);
    return (v && *v) ? v : def;
}

/* ---------- domain controller location (as DsGetDcName answers for the stand-in domain) ---------- */

static int same_domain_name(const char *a, const char *b)
{
    size_t la = strlen(a), lb = strlen(b);
    while (la && a[la - 1] == '.') la--;
    while (lb && b[lb - 1] == '.') lb--;
    return la == lb && strncasecmp(a, b, la) == 0;
}

static int is_domain_name(const char *host)
{
    return same_domain_name(host, env_or("GARSAVIA_AD_DOMAIN", "garsavia.test")) ||
           same_domain_name(host, env_or("GARSAVIA_AD_NETBIOS", "GARSAVIA"));
}

static int is_dc_host(const char *host)
{
    return same_domain_name(host, env_or("GARSAVIA_AD_HOST", "dc01.garsavia.test"));
}

/* ---------- sessions ---------- */

static wl_session *session_of(void *ld)
{
    wl_session *s = ld;
    if (!s || s->magic != SESSION_MAGIC) return NULL;
    return s;
}

static void set_connected_host(wl_session *s, const char *host)
{
    free(s->connected_host);
    free(s->connected_host_w);
    s->connected_host = strdup(host);
    s->connected_host_w = utf8_to_w16(host);
}

static int rebind_proc(LDAP *ld, LDAP_CONST char *url, ber_tag_t request, ber_int_t msgid, void *params)
{
    (void)request;
    (void)msgid;
    wl_session *s = params;
    LDAPURLDesc *desc = NULL;
    if (s->has_refcb && s->refcb.QueryForConnection && ldap_url_parse(url, &desc) == LDAP_SUCCESS) {
        wchar16 *dn = utf8_to_w16(desc->lud_dn ? desc->lud_dn : "");
        void *use = NULL;
        ((query_for_connection_fn)s->refcb.QueryForConnection)(s, s, dn, desc->lud_host, (uint32_t)desc->lud_port, NULL, NULL, &use);
        free(dn);
        ldap_free_urldesc(desc);
    }
    struct berval cred = { 0, NULL };
    if (s->bound && s->bind_pw) {
        cred.bv_val = s->bind_pw;
        cred.bv_len = s->bind_pw_len;
    }
    return ldap_sasl_bind_s(ld, s->bound ? s->bind_dn : NULL, LDAP_SASL_SIMPLE, &cred, NULL, NULL, NULL);
}

static void apply_options(wl_session *s, LDAP *ld)
{
    int v = s->version;
    ldap_set_option(ld, LDAP_OPT_PROTOCOL_VERSION, &v);
    ldap_set_option(ld, LDAP_OPT_REFERRALS, s->referrals ? LDAP_OPT_ON : LDAP_OPT_OFF);
    if (s->has_refcb) ldap_set_rebind_proc(ld, rebind_proc, s);
}

static int open_host(wl_session *s, const char *hostspec, LDAP **out, char **hostname_out)
{
    char host[512];
    int port = s->port;
    snprintf(host, sizeof host, "%s", hostspec);
    char *colon = strrchr(host, ':');
    if (host[0] == '[' && colon && colon > strchr(host, ']')) {
        /* [IPv6]:port */
        port = atoi(colon + 1);
        *colon = 0;
    }
    if (host[0] == '[') {
        memmove(host, host + 1, strlen(host));
        char *close = strchr(host, ']');
        if (close) *close = 0;
    } else if (colon && strchr(host, ':') == colon) {
        port = atoi(colon + 1);
        *colon = 0;
    }
    const char *target = host;
    if (is_domain_name(host)) target = env_or("GARSAVIA_AD_HOST", "dc01.garsavia.test");
    if ((is_domain_name(host) || is_dc_host(host)) && getenv("GARSAVIA_AD_PORT") && port == LDAP_PORT)
        port = atoi(getenv("GARSAVIA_AD_PORT"));

    char uri[600];
    if (strchr(target, ':')) snprintf(uri, sizeof uri, "ldap://[%s]:%d", target, port); /* IPv6 address */
    else snprintf(uri, sizeof uri, "ldap://%s:%d", target, port);
    LDAP *ld = NULL;
    int rc = ldap_initialize(&ld, uri);
    if (rc != LDAP_SUCCESS) return rc;
    apply_options(s, ld);
    if (s->connect_timeout > 0) {
        struct timeval tv = { s->connect_timeout, 0 };
        ldap_set_option(ld, LDAP_OPT_NETWORK_TIMEOUT, &tv);
    }
    rc = ldap_connect(ld);
    if (rc != LDAP_SUCCESS) {
        ldap_unbind_ext_s(ld, NULL, NULL);
        return rc;
    }
    *out = ld;
    *hostname_out = strdup(target);
    return LDAP_SUCCESS;
}

static int do_connect(wl_session *s)
{
    int rc = LDAP_SERVER_DOWN;
    const char *fallback[] = { env_or("GARSAVIA_AD_HOST", "dc01.garsavia.test") };
    int n = s->nhosts ? s->nhosts : 1;
    for (int i = 0; i < n; i++) {
        LDAP *ld = NULL;
        char *name = NULL;
        rc = open_host(s, s->nhosts ? s->hosts[i] : fallback[0], &ld, &name);
        if (rc == LDAP_SUCCESS) {
            s->ld = ld;
            set_connected_host(s, name);
            free(name);
            return LDAP_SUCCESS;
        }
    }
    return rc;
}

static int do_bind(wl_session *s)
{
    struct berval cred = { 0, NULL };
    if (s->bind_pw) {
        cred.bv_val = s->bind_pw;
        cred.bv_len = s->bind_pw_len;
    }
    return ldap_sasl_bind_s(s->ld, s->bind_dn, LDAP_SASL_SIMPLE, &cred, NULL, NULL, NULL);
}

static void drop_connection(wl_session *s)
{
    if (s->ld) ldap_unbind_ext_s(s->ld, NULL, NULL);
    s->ld = NULL;
}

static int ensure_connected(wl_session *s)
{
    if (s->ld) return LDAP_SUCCESS;
    int rc = do_connect(s);
    if (rc == LDAP_SUCCESS && s->bound) rc = do_bind(s);
    return rc;
}

/* Runs an operation on the session's connection, reconnecting once when the server went away and auto-reconnect is on. */
#define RUN_OP(s, rc, expr)                                                   \
    do {                                                                      \
        rc = ensure_connected(s);                                             \
        if (rc == LDAP_SUCCESS) {                                             \
            rc = (expr);                                                      \
            if (rc == LDAP_SERVER_DOWN && (s)->autoreconnect) {               \
                drop_connection(s);                                           \
                rc = ensure_connected(s);                                     \
                if (rc == LDAP_SUCCESS) rc = (expr);                          \
            }                                                                 \
        }                                                                     \
    } while (0)

void *wl_init(const wchar16 *hostName, uint32_t port)
{
    wl_session *s = calloc(1, sizeof *s);
    if (!s) {
        set_last(W_LDAP_NO_MEMORY);
        return NULL;
    }
    s->magic = SESSION_MAGIC;
    pthread_mutex_init(&s->lock, NULL);
    s->port = port ? (int)port : LDAP_PORT;
    s->version = LDAP_VERSION3;
    s->referrals = 1;
    char *hosts = w16_to_utf8(hostName);
    if (hosts) {
        char *save = NULL;
        for (char *tok = strtok_r(hosts, " ", &save); tok; tok = strtok_r(NULL, " ", &save)) {
            s->hosts = realloc(s->hosts, (s->nhosts + 2) * sizeof(char *));
            s->hosts[s->nhosts++] = strdup(tok);
            s->hosts[s->nhosts] = NULL;
        }
        free(hosts);
    }
    const char *first = s->nhosts ? s->hosts[0] : env_or("GARSAVIA_AD_HOST", "dc01.garsavia.test");
    set_connected_host(s, is_domain_name(first) ? env_or("GARSAVIA_AD_HOST", "dc01.garsavia.test") : first);
    set_last(W_LDAP_SUCCESS);
    return s;
}

uint32_t wl_connect(void *ld, const wtimeval *timeout)
{
    wl_session *s = session_of(ld);
    if (!s) return set_last(W_LDAP_PARAM_ERROR);
    pthread_mutex_lock(&s->lock);
    if (timeout) s->connect_timeout = timeout->tv_sec + (timeout->tv_usec > 0 ? 1 : 0);
    int rc = s->ld ? LDAP_SUCCESS : do_connect(s);
    pthread_mutex_unlock(&s->lock);
    return set_last(map_rc(rc));
}

uint32_t wl_bind(void *ld, const wchar16 *dn, const wchar16 *cred, uint32_t method)
{
    wl_session *s = session_of(ld);
    if (!s) return set_last(W_LDAP_PARAM_ERROR);
    if (method == W_LDAP_AUTH_NEGOTIATE && (dn || cred)) return set_last(W_LDAP_AUTH_METHOD_NOT_SUPPORTED);
    if (method != W_LDAP_AUTH_NEGOTIATE && method != W_LDAP_AUTH_SIMPLE) return set_last(W_LDAP_AUTH_METHOD_NOT_SUPPORTED);

    pthread_mutex_lock(&s->lock);
    free(s->bind_dn);
    free(s->bind_pw);
    s->bind_dn = w16_to_utf8(dn);
    s->bind_pw = w16_to_utf8(cred);
    s->bind_pw_len = s->bind_pw ? strlen(s->bind_pw) : 0;
    s->bound = 1;
    int rc;
    rc = ensure_connected(s);
    if (rc == LDAP_SUCCESS) {
        rc = do_bind(s);
        if (rc == LDAP_SERVER_DOWN && s->autoreconnect) {
            drop_connection(s);
            rc = ensure_connected(s);
        }
    }
    if (rc != LDAP_SUCCESS) s->bound = 0;
    pthread_mutex_unlock(&s->lock);
    return set_last(map_rc(rc));
}

uint32_t wl_unbind(void *ld)
{
    wl_session *s = session_of(ld);
    if (!s) return set_last(W_LDAP_PARAM_ERROR);
    pthread_mutex_lock(&s->lock);
    drop_connection(s);
    s->magic = 0;
    pthread_mutex_unlock(&s->lock);
    pthread_mutex_destroy(&s->lock);
    free_list(s->hosts);
    free_list(s->ncs);
    free(s->schema_nc);
    free(s->connected_host);
    free(s->connected_host_w);
    free(s->bind_dn);
    free(s->bind_pw);
    free(s);
    return set_last(W_LDAP_SUCCESS);
}

/* ---------- options ---------- */

static int option_value(const void *value, int valueIsPointerArg, uint32_t *out)
{
    if (valueIsPointerArg && (uintptr_t)value < 0x10000) {
        /* LDAP_OPT_ON / LDAP_OPT_OFF and the referral flags may be passed as the pointer value itself */
        *out = (uint32_t)(uintptr_t)value;
        return 1;
    }
    if (!value) return 0;
    *out = *(const uint32_t *)value;
    return 1;
}

uint32_t wl_set_option(void *ld, uint32_t option, const void *value, int valueIsPointerArg)
{
    wl_session *s = session_of(ld);
    if (!s) return set_last(W_LDAP_PARAM_ERROR);
    uint32_t v = 0;
    uint32_t code = W_LDAP_SUCCESS;
    pthread_mutex_lock(&s->lock);
    switch (option) {
    case W_LDAP_OPT_PROTOCOL_VERSION:
        if (!option_value(value, valueIsPointerArg, &v) || v < 2 || v > 3) {
            code = W_LDAP_PARAM_ERROR;
            break;
        }
        s->version = (int)v;
        if (s->ld) ldap_set_option(s->ld, LDAP_OPT_PROTOCOL_VERSION, &s->version);
        break;
    case W_LDAP_OPT_REFERRALS:
        if (!option_value(value, valueIsPointerArg, &v)) {
            code = W_LDAP_PARAM_ERROR;
            break;
        }
        s->referrals = v;
        if (s->ld) ldap_set_option(s->ld, LDAP_OPT_REFERRALS, v ? LDAP_OPT_ON : LDAP_OPT_OFF);
        break;
    case W_LDAP_OPT_REFERRAL_CALLBACK:
        if (!value) {
            s->has_refcb = 0;
            break;
        }
        memcpy(&s->refcb, value, sizeof s->refcb);
        s->has_refcb = 1;
        if (s->ld) ldap_set_rebind_proc(s->ld, rebind_proc, s);
        break;
    case W_LDAP_OPT_AUTO_RECONNECT:
        if (!option_value(value, valueIsPointerArg, &v)) code = W_LDAP_PARAM_ERROR;
        else s->autoreconnect = v;
        break;
    case W_LDAP_OPT_GETDSNAME_FLAGS:
        if (!option_value(value, valueIsPointerArg, &v)) code = W_LDAP_PARAM_ERROR;
        else s->dsflags = v;
        break;
    case W_LDAP_OPT_ENCRYPT:
        if (!option_value(value, valueIsPointerArg, &v)) code = W_LDAP_PARAM_ERROR;
        else s->encrypt = v ? 1 : 0;
        break;
    default:
        code = W_LDAP_PARAM_ERROR;
    }
    pthread_mutex_unlock(&s->lock);
    return set_last(code);
}

uint32_t wl_get_option(void *ld, uint32_t option, void *outValue)
{
    wl_session *s = session_of(ld);
    if (!s || !outValue) return set_last(W_LDAP_PARAM_ERROR);
    uintptr_t v;
    switch (option) {
    case W_LDAP_OPT_PROTOCOL_VERSION: v = (uintptr_t)s->version; break;
    case W_LDAP_OPT_REFERRALS: v = s->referrals; break;
    case W_LDAP_OPT_AUTO_RECONNECT: v = s->autoreconnect; break;
    case W_LDAP_OPT_GETDSNAME_FLAGS: v = s->dsflags; break;
    case W_LDAP_OPT_ENCRYPT: v = s->encrypt; break;
    case W_LDAP_OPT_HOST_NAME: v = (uintptr_t)s->connected_host_w; break;
    case W_LDAP_OPT_REFERRAL_CALLBACK: v = s->has_refcb ? (uintptr_t)&s->refcb : 0; break;
    default: return set_last(W_LDAP_PARAM_ERROR);
    }
    /* the callers read every option through a pointer-sized out value */
    memcpy(outValue, &v, sizeof v);
    return set_last(W_LDAP_SUCCESS);
}

/* ---------- GUIDs, SIDs, times ---------- */

static int hexval(int c)
{
    if (c >= '0' && c <= '9') return c - '0';
    if (c >= 'a' && c <= 'f') return c - 'a' + 10;
    if (c >= 'A' && c <= 'F') return c - 'A' + 10;
    return -1;
}

/* "xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx" (optionally in braces) -> objectGUID bytes in AD order */
static int uuid_text_to_ad_bytes(const char *text, unsigned char out[16])
{
    unsigned char b[16];
    int n = 0;
    for (const char *p = text; *p && n < 32; p++) {
        if (*p == '-' || *p == '{' || *p == '}') continue;
        int h = hexval(*p);
        if (h < 0) return 0;
        if (n % 2 == 0) b[n / 2] = (unsigned char)(h << 4);
        else b[n / 2] |= (unsigned char)h;
        n++;
    }
    if (n != 32) return 0;
    unsigned char ad[16] = { b[3], b[2], b[1], b[0], b[5], b[4], b[7], b[6],
                             b[8], b[9], b[10], b[11], b[12], b[13], b[14], b[15] };
    memcpy(out, ad, 16);
    return 1;
}

static void ad_bytes_to_uuid_text(const unsigned char g[16], char out[37])
{
    snprintf(out, 37, "%02x%02x%02x%02x-%02x%02x-%02x%02x-%02x%02x-%02x%02x%02x%02x%02x%02x",
             g[3], g[2], g[1], g[0], g[5], g[4], g[7], g[6], g[8], g[9], g[10], g[11], g[12], g[13], g[14], g[15]);
}

/* S-1-5-21-a-b-c-rid -> binary SID */
static int sid_text_to_bytes(const char *text, unsigned char *out, size_t *len)
{
    if (strncasecmp(text, "S-", 2) != 0) return 0;
    char *end;
    const char *p = text + 2;
    unsigned long rev = strtoul(p, &end, 10);
    if (end == p || *end != '-') return 0;
    p = end + 1;
    unsigned long long auth = strtoull(p, &end, 10);
    if (end == p) return 0;
    int count = 0;
    uint32_t subs[15];
    while (*end == '-' && count < 15) {
        p = end + 1;
        subs[count++] = (uint32_t)strtoul(p, &end, 10);
        if (end == p) return 0;
    }
    if (*end && *end != '>') return 0;
    out[0] = (unsigned char)rev;
    out[1] = (unsigned char)count;
    for (int i = 0; i < 6; i++) out[2 + i] = (unsigned char)(auth >> (8 * (5 - i)));
    for (int i = 0; i < count; i++)
        for (int j = 0; j < 4; j++) out[8 + 4 * i + j] = (unsigned char)(subs[i] >> (8 * j));
    *len = 8 + 4 * (size_t)count;
    return 1;
}

static int hex_to_bytes(const char *text, size_t nchars, unsigned char *out)
{
    if (nchars % 2) return 0;
    for (size_t i = 0; i < nchars; i += 2) {
        int a = hexval(text[i]), b = hexval(text[i + 1]);
        if (a < 0 || b < 0) return 0;
        out[i / 2] = (unsigned char)(a * 16 + b);
    }
    return 1;
}

static char *escaped_filter(const char *attr, const unsigned char *bytes, size_t len)
{
    size_t sz = strlen(attr) + 4 + len * 3;
    char *f = malloc(sz);
    size_t o = (size_t)sprintf(f, "(%s=", attr);
    for (size_t i = 0; i < len; i++) o += (size_t)sprintf(f + o, "\\%02x", bytes[i]);
    strcpy(f + o, ")");
    return f;
}

/* GeneralizedTime "yyyyMMddHHmmss[.fff]Z" -> AD's "yyyyMMddHHmmss.0Z" */
static char *ad_time(const char *gt, size_t len)
{
    if (len < 14) return NULL;
    for (int i = 0; i < 14; i++)
        if (!isdigit((unsigned char)gt[i])) return NULL;
    char *out = malloc(18);
    memcpy(out, gt, 14);
    strcpy(out + 14, ".0Z");
    return out;
}

/* ---------- object categories ---------- */

/* AD names an object's category by its class's schema entry: objectCategory=person means
   objectCategory=CN=Person,CN=Schema,CN=Configuration,<forest>. */
static const struct {
    const char *name;
    const char *schemaCn;
} categories[] = {
    { "computer", "Computer" },
    { "user", "Person" },
    { "person", "Person" },
    { "group", "Group" },
    { "msDS-PasswordSettings", "ms-DS-Password-Settings" },
    { "domainDNS", "Domain-DNS" },
    { "organizationalUnit", "Organizational-Unit" },
    { "container", "Container" },
    { NULL, NULL }
};

static const char *category_cn(const char *name, size_t len)
{
    for (int i = 0; categories[i].name; i++)
        if (strlen(categories[i].name) == len && strncasecmp(categories[i].name, name, len) == 0) return categories[i].schemaCn;
    return NULL;
}

/* ---------- filters ---------- */

/*
 * (objectGUID=<16 bytes>) also matches the entry whose entryUUID gives those bytes; (objectGUID=*) any entry.
 * (objectCategory=<class name>) matches the category's schema DN, as in AD.
 */
static char *rewrite_filter(const char *f, const char *schemaNc)
{
    if (!f) return NULL;
    static const char key[] = "(objectGUID=";
    static const char catKey[] = "(objectCategory=";
    size_t klen = sizeof key - 1, catLen = sizeof catKey - 1;
    size_t cap = strlen(f) * 2 + 64, o = 0;
    char *out = malloc(cap);
    const char *p = f;
    while (*p) {
        if (schemaNc && strncasecmp(p, catKey, catLen) == 0) {
            const char *v = p + catLen;
            const char *close = strchr(v, ')');
            const char *cn = close ? category_cn(v, (size_t)(close - v)) : NULL;
            if (cn) {
                size_t need = o + strlen(cn) + strlen(schemaNc) + catLen + 8;
                if (need >= cap) {
                    cap = need * 2;
                    out = realloc(out, cap);
                }
                o += (size_t)sprintf(out + o, "%sCN=%s,%s)", catKey, cn, schemaNc);
                p = close + 1;
                continue;
            }
        }
        if (strncasecmp(p, key, klen) == 0) {
            const char *v = p + klen;
            const char *close = strchr(v, ')');
            if (close) {
                size_t vlen = (size_t)(close - v);
                char extra[128] = "";
                if (vlen == 1 && v[0] == '*') {
                    strcpy(extra, "(entryUUID=*)");
                } else {
                    unsigned char bytes[16];
                    size_t nb = 0;
                    int ok = 1;
                    for (const char *q = v; q < close && ok; nb++) {
                        if (nb >= 16) ok = 0;
                        else if (*q == '\\' && q + 2 < close + 1 && hexval(q[1]) >= 0 && hexval(q[2]) >= 0) {
                            bytes[nb] = (unsigned char)(hexval(q[1]) * 16 + hexval(q[2]));
                            q += 3;
                        } else if (*q == '*' || *q == '(') ok = 0;
                        else bytes[nb] = (unsigned char)*q++;
                    }
                    if (ok && nb == 16) {
                        char uuid[37];
                        ad_bytes_to_uuid_text(bytes, uuid);
                        snprintf(extra, sizeof extra, "(entryUUID=%s)", uuid);
                    }
                }
                size_t need = o + (size_t)(close - p) + strlen(extra) + 8;
                if (need >= cap) {
                    cap = need * 2;
                    out = realloc(out, cap);
                }
                if (extra[0]) o += (size_t)sprintf(out + o, "(|");
                memcpy(out + o, p, (size_t)(close - p) + 1);
                o += (size_t)(close - p) + 1;
                if (extra[0]) o += (size_t)sprintf(out + o, "%s)", extra);
                p = close + 1;
                continue;
            }
        }
        if (o + 2 >= cap) {
            cap *= 2;
            out = realloc(out, cap);
        }
        out[o++] = *p++;
    }
    out[o] = 0;
    return out;
}

/* ---------- extended DNs ---------- */

static int load_naming_contexts(wl_session *s)
{
    if (s->ncs) return LDAP_SUCCESS;
    char *attrs[] = { "namingContexts", "defaultNamingContext", "schemaNamingContext", NULL };
    LDAPMessage *res = NULL;
    int rc = ldap_search_ext_s(s->ld, "", LDAP_SCOPE_BASE, "(objectClass=*)", attrs, 0, NULL, NULL, NULL, 0, &res);
    if (rc != LDAP_SUCCESS) {
        if (res) ldap_msgfree(res);
        return rc;
    }
    char **ncs = calloc(1, sizeof(char *));
    int n = 0;
    LDAPMessage *e = ldap_first_entry(s->ld, res);
    for (int a = 0; e && a < 2; a++) {
        struct berval **vals = ldap_get_values_len(s->ld, e, attrs[a]);
        for (int i = 0; vals && vals[i]; i++) {
            char *v = strndup(vals[i]->bv_val, vals[i]->bv_len);
            if (list_has(ncs, v)) {
                free(v);
                continue;
            }
            ncs = realloc(ncs, (n + 2) * sizeof(char *));
            ncs[n++] = v;
            ncs[n] = NULL;
        }
        if (vals) ldap_value_free_len(vals);
    }
    if (e) {
        struct berval **vals = ldap_get_values_len(s->ld, e, "schemaNamingContext");
        if (vals && vals[0]) s->schema_nc = strndup(vals[0]->bv_val, vals[0]->bv_len);
        if (vals) ldap_value_free_len(vals);
    }
    ldap_msgfree(res);
    s->ncs = ncs;
    return LDAP_SUCCESS;
}

static int find_dn_by_filter(wl_session *s, const char *filter, char **dn_out)
{
    int rc = load_naming_contexts(s);
    if (rc != LDAP_SUCCESS) return rc;
    char *attrs[] = { LDAP_NO_ATTRS, NULL };
    for (int i = 0; s->ncs[i]; i++) {
        LDAPMessage *res = NULL;
        rc = ldap_search_ext_s(s->ld, s->ncs[i], LDAP_SCOPE_SUBTREE, filter, attrs, 0, NULL, NULL, NULL, 0, &res);
        if (rc == LDAP_SUCCESS || rc == LDAP_SIZELIMIT_EXCEEDED) {
            LDAPMessage *e = ldap_first_entry(s->ld, res);
            if (e) {
                *dn_out = ldap_get_dn(s->ld, e);
                char *copy = strdup(*dn_out);
                ldap_memfree(*dn_out);
                *dn_out = copy;
                ldap_msgfree(res);
                return LDAP_SUCCESS;
            }
        }
        if (res) ldap_msgfree(res);
        if (rc == LDAP_SERVER_DOWN) return rc;
    }
    return LDAP_NO_SUCH_OBJECT;
}

/* "<GUID=...>" / "<SID=...>" -> the entry's DN; any other DN is returned as it is. Needs a connection. */
static int resolve_dn(wl_session *s, const char *dn, char **out)
{
    *out = NULL;
    if (!dn) return LDAP_SUCCESS;
    if (strncasecmp(dn, "<GUID=", 6) == 0) {
        const char *v = dn + 6;
        const char *close = strchr(v, '>');
        if (!close) return LDAP_INVALID_DN_SYNTAX;
        size_t vlen = (size_t)(close - v);
        unsigned char g[16];
        char text[64];
        if (vlen >= sizeof text) return LDAP_INVALID_DN_SYNTAX;
        memcpy(text, v, vlen);
        text[vlen] = 0;
        int ok = vlen == 32 ? hex_to_bytes(text, 32, g) : uuid_text_to_ad_bytes(text, g);
        if (!ok) return LDAP_INVALID_DN_SYNTAX;
        char *f = escaped_filter("objectGUID", g, 16);
        int rc = find_dn_by_filter(s, f, out);
        free(f);
        if (rc == LDAP_NO_SUCH_OBJECT) {
            char uuid[37], uf[64];
            ad_bytes_to_uuid_text(g, uuid);
            snprintf(uf, sizeof uf, "(entryUUID=%s)", uuid);
            rc = find_dn_by_filter(s, uf, out);
        }
        return rc;
    }
    if (strncasecmp(dn, "<SID=", 5) == 0) {
        const char *v = dn + 5;
        const char *close = strchr(v, '>');
        if (!close) return LDAP_INVALID_DN_SYNTAX;
        unsigned char sid[68];
        size_t len = 0;
        size_t vlen = (size_t)(close - v);
        int ok = (strncasecmp(v, "S-", 2) == 0) ? sid_text_to_bytes(v, sid, &len)
                                                 : (vlen <= 136 && hex_to_bytes(v, vlen, sid) && (len = vlen / 2) > 0);
        if (!ok) return LDAP_INVALID_DN_SYNTAX;
        char *f = escaped_filter("objectSid", sid, len);
        int rc = find_dn_by_filter(s, f, out);
        free(f);
        return rc;
    }
    *out = strdup(dn);
    return LDAP_SUCCESS;
}

/* ---------- controls and modifications ---------- */

static void free_ctrls(LDAPControl **c)
{
    if (!c) return;
    for (int i = 0; c[i]; i++) {
        free(c[i]->ldctl_oid);
        free(c[i]->ldctl_value.bv_val);
        free(c[i]);
    }
    free(c);
}

/* LDAPControlW* [] -> LDAPControl* []; the AD-only controls are taken out (tree delete is reported back) */
static LDAPControl **convert_controls(wcontrol **w, int *treeDelete)
{
    if (treeDelete) *treeDelete = 0;
    if (!w) return NULL;
    int n = 0;
    while (w[n]) n++;
    LDAPControl **out = calloc(n + 1, sizeof(LDAPControl *));
    int o = 0;
    for (int i = 0; i < n; i++) {
        char *oid = w16_to_utf8(w[i]->ldctl_oid);
        if (!oid) continue;
        if (strcmp(oid, OID_TREE_DELETE) == 0) {
            if (treeDelete) *treeDelete = 1;
            free(oid);
            continue;
        }
        if (strcmp(oid, OID_SEARCH_STATS) == 0 || strcmp(oid, OID_DOMAIN_SCOPE) == 0) {
            free(oid);
            continue;
        }
        LDAPControl *c = calloc(1, sizeof *c);
        c->ldctl_oid = oid;
        c->ldctl_iscritical = w[i]->ldctl_iscritical ? 1 : 0;
        if (w[i]->ldctl_value.bv_val && w[i]->ldctl_value.bv_len) {
            c->ldctl_value.bv_len = w[i]->ldctl_value.bv_len;
            c->ldctl_value.bv_val = malloc(c->ldctl_value.bv_len);
            memcpy(c->ldctl_value.bv_val, w[i]->ldctl_value.bv_val, c->ldctl_value.bv_len);
        }
        out[o++] = c;
    }
    if (o == 0) {
        free(out);
        return NULL;
    }
    return out;
}

static void free_mods(LDAPMod **mods)
{
    if (!mods) return;
    for (int i = 0; mods[i]; i++) {
        free(mods[i]->mod_type);
        for (int j = 0; mods[i]->mod_bvalues && mods[i]->mod_bvalues[j]; j++) {
            free(mods[i]->mod_bvalues[j]->bv_val);
            free(mods[i]->mod_bvalues[j]);
        }
        free(mods[i]->mod_bvalues);
        free(mods[i]);
    }
    free(mods);
}

static struct berval *make_bv(const char *data, size_t len)
{
    struct berval *bv = malloc(sizeof *bv);
    bv->bv_len = len;
    bv->bv_val = malloc(len + 1);
    if (len) memcpy(bv->bv_val, data, len);
    bv->bv_val[len] = 0;
    return bv;
}

/* LDAPModW* [] -> LDAPMod* [] (values as bervals); an entryTTL modification is taken out and its value returned */
static LDAPMod **convert_mods(wmod **w, long *ttl, int *hasTtl)
{
    *hasTtl = 0;
    int n = 0;
    while (w && w[n]) n++;
    LDAPMod **out = calloc(n + 2, sizeof(LDAPMod *));
    int o = 0;
    for (int i = 0; i < n; i++) {
        char *type = w16_to_utf8(w[i]->mod_type);
        int isBv = (w[i]->mod_op & W_LDAP_MOD_BVALUES) != 0;
        struct berval **vals = calloc(1, sizeof(struct berval *));
        int nv = 0;
        if (w[i]->mod_vals) {
            if (isBv) {
                wberval **wv = w[i]->mod_vals;
                for (; wv[nv]; nv++) {
                    vals = realloc(vals, (nv + 2) * sizeof(struct berval *));
                    vals[nv] = make_bv(wv[nv]->bv_val, wv[nv]->bv_len);
                }
            } else {
                wchar16 **sv = w[i]->mod_vals;
                for (; sv[nv]; nv++) {
                    char *u = w16_to_utf8(sv[nv]);
                    vals = realloc(vals, (nv + 2) * sizeof(struct berval *));
                    vals[nv] = make_bv(u, strlen(u));
                    free(u);
                }
            }
            vals[nv] = NULL;
        }
        if (type && strcasecmp(type, "entryTTL") == 0) {
            if (nv > 0) {
                *hasTtl = 1;
                *ttl = strtol(vals[0]->bv_val, NULL, 10);
            }
            for (int j = 0; j < nv; j++) {
                free(vals[j]->bv_val);
                free(vals[j]);
            }
            free(vals);
            free(type);
            continue;
        }
        LDAPMod *m = calloc(1, sizeof *m);
        m->mod_op = (int)(w[i]->mod_op & ~W_LDAP_MOD_BVALUES) | LDAP_MOD_BVALUES;
        m->mod_type = type;
        m->mod_bvalues = vals;
        out[o++] = m;
    }
    out[o] = NULL;
    return out;
}

/* an entry added with a time to live is a dynamicObject (RFC 2589) */
static LDAPMod **add_dynamic_object_class(LDAPMod **mods)
{
    int n = 0;
    for (; mods[n]; n++) {
        if (strcasecmp(mods[n]->mod_type, "objectClass") == 0) {
            int nv = 0;
            while (mods[n]->mod_bvalues && mods[n]->mod_bvalues[nv]) {
                if (strcasecmp(mods[n]->mod_bvalues[nv]->bv_val, "dynamicObject") == 0) return mods;
                nv++;
            }
            mods[n]->mod_bvalues = realloc(mods[n]->mod_bvalues, (nv + 2) * sizeof(struct berval *));
            mods[n]->mod_bvalues[nv] = make_bv("dynamicObject", 13);
            mods[n]->mod_bvalues[nv + 1] = NULL;
            return mods;
        }
    }
    mods = realloc(mods, (n + 2) * sizeof(LDAPMod *));
    LDAPMod *m = calloc(1, sizeof *m);
    m->mod_op = LDAP_MOD_ADD | LDAP_MOD_BVALUES;
    m->mod_type = strdup("objectClass");
    m->mod_bvalues = calloc(2, sizeof(struct berval *));
    m->mod_bvalues[0] = make_bv("dynamicObject", 13);
    mods[n] = m;
    mods[n + 1] = NULL;
    return mods;
}

static long read_ttl(wl_session *s, const char *dn)
{
    char *attrs[] = { "entryTtl", NULL };
    LDAPMessage *res = NULL;
    long ttl = -1;
    if (ldap_search_ext_s(s->ld, dn, LDAP_SCOPE_BASE, "(objectClass=*)", attrs, 0, NULL, NULL, NULL, 0, &res) == LDAP_SUCCESS) {
        LDAPMessage *e = ldap_first_entry(s->ld, res);
        struct berval **vals = e ? ldap_get_values_len(s->ld, e, "entryTtl") : NULL;
        if (vals && vals[0]) ttl = strtol(vals[0]->bv_val, NULL, 10);
        if (vals) ldap_value_free_len(vals);
    }
    if (res) ldap_msgfree(res);
    return ttl;
}

/* gives a dynamic entry the time to live asked for (the one it got on creation, or one set with the refresh operation) */
static LDAPMod *find_mod(LDAPMod **mods, const char *type)
{
    for (int i = 0; mods[i]; i++)
        if (strcasecmp(mods[i]->mod_type, type) == 0) return mods[i];
    return NULL;
}

static int has_value(LDAPMod *m, const char *value)
{
    for (int i = 0; m && m->mod_bvalues && m->mod_bvalues[i]; i++)
        if (strcasecmp(m->mod_bvalues[i]->bv_val, value) == 0) return 1;
    return 0;
}

/* AD gives every new object the category of its class; the stand-in's schema lets these classes hold it */
static LDAPMod **add_object_category(LDAPMod **mods, const char *schemaNc)
{
    LDAPMod *classes = find_mod(mods, "objectClass");
    if (!schemaNc || !classes || find_mod(mods, "objectCategory")) return mods;
    const char *cn = NULL;
    for (int i = 0; categories[i].name && !cn; i++) {
        if (!has_value(classes, categories[i].name)) continue;
        if (strcmp(categories[i].name, "organizationalUnit") == 0 && !has_value(classes, "adObject")) return mods;
        cn = categories[i].schemaCn;
    }
    if (!cn) return mods;
    int n = 0;
    while (mods[n]) n++;
    mods = realloc(mods, (size_t)(n + 2) * sizeof(LDAPMod *));
    LDAPMod *m = calloc(1, sizeof *m);
    m->mod_op = LDAP_MOD_ADD | LDAP_MOD_BVALUES;
    m->mod_type = strdup("objectCategory");
    m->mod_bvalues = calloc(2, sizeof(struct berval *));
    size_t len = strlen(cn) + strlen(schemaNc) + 5;
    char *value = malloc(len);
    snprintf(value, len, "CN=%s,%s", cn, schemaNc);
    m->mod_bvalues[0] = make_bv(value, strlen(value));
    free(value);
    mods[n] = m;
    mods[n + 1] = NULL;
    return mods;
}

static int refresh_ttl(wl_session *s, const char *dn, long ttl)
{
    if (read_ttl(s, dn) == ttl) return LDAP_SUCCESS;
    struct berval dnbv = { strlen(dn), (char *)dn };
    ber_int_t newttl = 0;
    return ldap_refresh_s(s->ld, &dnbv, (ber_int_t)ttl, &newttl, NULL, NULL);
}

/* ---------- add, modify, delete, rename ---------- */

uint32_t wl_add(void *ld, const wchar16 *dn, wmod **attrs, wcontrol **sctrls, wcontrol **cctrls)
{
    wl_session *s = session_of(ld);
    if (!s || !dn) return set_last(W_LDAP_PARAM_ERROR);
    char *dn8 = w16_to_utf8(dn);
    long ttl = 0;
    int hasTtl = 0;
    LDAPMod **mods = convert_mods(attrs, &ttl, &hasTtl);
    if (hasTtl) mods = add_dynamic_object_class(mods);
    LDAPControl **sc = convert_controls(sctrls, NULL), **cc = convert_controls(cctrls, NULL);
    int rc;
    pthread_mutex_lock(&s->lock);
    RUN_OP(s, rc, load_naming_contexts(s));
    if (rc == LDAP_SUCCESS) mods = add_object_category(mods, s->schema_nc);
    RUN_OP(s, rc, ldap_add_ext_s(s->ld, dn8, mods, sc, cc));
    if (rc == LDAP_SUCCESS && hasTtl) {
        /* AD sets the time to live with the add itself: when slapd refuses it, the add is undone */
        rc = refresh_ttl(s, dn8, ttl);
        if (rc != LDAP_SUCCESS) ldap_delete_ext_s(s->ld, dn8, NULL, NULL);
    }
    pthread_mutex_unlock(&s->lock);
    free_ctrls(sc);
    free_ctrls(cc);
    free_mods(mods);
    free(dn8);
    return set_last(map_rc(rc));
}

uint32_t wl_modify(void *ld, const wchar16 *dn, wmod **wmods, wcontrol **sctrls, wcontrol **cctrls)
{
    wl_session *s = session_of(ld);
    if (!s || !dn) return set_last(W_LDAP_PARAM_ERROR);
    char *dn8 = w16_to_utf8(dn);
    long ttl = 0;
    int hasTtl = 0;
    LDAPMod **mods = convert_mods(wmods, &ttl, &hasTtl);
    LDAPControl **sc = convert_controls(sctrls, NULL), **cc = convert_controls(cctrls, NULL);
    int rc;
    char *target = NULL;
    pthread_mutex_lock(&s->lock);
    RUN_OP(s, rc, resolve_dn(s, dn8, &target));
    if (rc == LDAP_SUCCESS && mods[0]) RUN_OP(s, rc, ldap_modify_ext_s(s->ld, target, mods, sc, cc));
    if (rc == LDAP_SUCCESS && hasTtl) rc = refresh_ttl(s, target, ttl);
    pthread_mutex_unlock(&s->lock);
    free(target);
    free_ctrls(sc);
    free_ctrls(cc);
    free_mods(mods);
    free(dn8);
    return set_last(map_rc(rc));
}

static int cmp_len_desc(const void *a, const void *b)
{
    size_t la = strlen(*(char *const *)a), lb = strlen(*(char *const *)b);
    return la < lb ? 1 : la > lb ? -1 : 0;
}

/* deletes the entry and everything below it, leaves first */
static int delete_tree(wl_session *s, const char *dn, LDAPControl **sc, LDAPControl **cc)
{
    char *attrs[] = { LDAP_NO_ATTRS, NULL };
    LDAPMessage *res = NULL;
    int rc = ldap_search_ext_s(s->ld, dn, LDAP_SCOPE_SUBTREE, "(objectClass=*)", attrs, 0, NULL, NULL, NULL, 0, &res);
    if (rc != LDAP_SUCCESS) {
        if (res) ldap_msgfree(res);
        return rc;
    }
    int n = ldap_count_entries(s->ld, res), k = 0;
    char **dns = calloc((size_t)n + 1, sizeof(char *));
    for (LDAPMessage *e = ldap_first_entry(s->ld, res); e && k < n; e = ldap_next_entry(s->ld, e)) {
        char *d = ldap_get_dn(s->ld, e);
        dns[k++] = strdup(d);
        ldap_memfree(d);
    }
    ldap_msgfree(res);
    qsort(dns, (size_t)k, sizeof(char *), cmp_len_desc);
    rc = LDAP_SUCCESS;
    for (int i = 0; i < k && (rc == LDAP_SUCCESS || rc == LDAP_NO_SUCH_OBJECT); i++) rc = ldap_delete_ext_s(s->ld, dns[i], sc, cc);
    free_list(dns);
    return rc;
}

uint32_t wl_delete(void *ld, const wchar16 *dn, wcontrol **sctrls, wcontrol **cctrls)
{
    wl_session *s = session_of(ld);
    if (!s || !dn) return set_last(W_LDAP_PARAM_ERROR);
    char *dn8 = w16_to_utf8(dn);
    int treeDelete = 0;
    LDAPControl **sc = convert_controls(sctrls, &treeDelete), **cc = convert_controls(cctrls, NULL);
    int rc;
    char *target = NULL;
    pthread_mutex_lock(&s->lock);
    RUN_OP(s, rc, resolve_dn(s, dn8, &target));
    if (rc == LDAP_SUCCESS) {
        if (treeDelete) RUN_OP(s, rc, delete_tree(s, target, sc, cc));
        else RUN_OP(s, rc, ldap_delete_ext_s(s->ld, target, sc, cc));
    }
    pthread_mutex_unlock(&s->lock);
    free(target);
    free_ctrls(sc);
    free_ctrls(cc);
    free(dn8);
    return set_last(map_rc(rc));
}

uint32_t wl_rename(void *ld, const wchar16 *dn, const wchar16 *newRdn, const wchar16 *newParent, int deleteOldRdn,
                   wcontrol **sctrls, wcontrol **cctrls)
{
    wl_session *s = session_of(ld);
    if (!s || !dn || !newRdn) return set_last(W_LDAP_PARAM_ERROR);
    char *dn8 = w16_to_utf8(dn), *rdn8 = w16_to_utf8(newRdn), *parent8 = w16_to_utf8(newParent);
    LDAPControl **sc = convert_controls(sctrls, NULL), **cc = convert_controls(cctrls, NULL);
    int rc;
    char *target = NULL;
    pthread_mutex_lock(&s->lock);
    RUN_OP(s, rc, resolve_dn(s, dn8, &target));
    if (rc == LDAP_SUCCESS) RUN_OP(s, rc, ldap_rename_s(s->ld, target, rdn8, parent8, deleteOldRdn, sc, cc));
    pthread_mutex_unlock(&s->lock);
    free(target);
    free_ctrls(sc);
    free_ctrls(cc);
    free(dn8);
    free(rdn8);
    free(parent8);
    return set_last(map_rc(rc));
}

/* ---------- search ---------- */

typedef struct attr_plan {
    char **send;
    int want_guid, want_changed, want_created, want_dn, want_pso;
    int hide_uuid, hide_modts, hide_createts, hide_classes, hide_memberof;
} attr_plan;

static void list_push(char ***l, int *n, const char *v)
{
    *l = realloc(*l, (size_t)(*n + 2) * sizeof(char *));
    (*l)[(*n)++] = strdup(v);
    (*l)[*n] = NULL;
}

/* what to ask slapd for, to answer the attributes the caller asked for as AD would */
static void plan_attributes(char **user, attr_plan *p)
{
    memset(p, 0, sizeof *p);
    int all = !user || !user[0] || list_has(user, "*");
    int plus = user && list_has(user, "+");
    p->want_guid = all || list_has(user, "objectGUID");
    p->want_changed = all || list_has(user, "whenChanged");
    p->want_created = all || list_has(user, "whenCreated");
    p->want_dn = all || list_has(user, "distinguishedName");
    int n = 0;
    if (!user || !user[0]) list_push(&p->send, &n, "*");
    for (int i = 0; user && user[i]; i++) list_push(&p->send, &n, user[i]);
    if (p->want_guid && !list_has(p->send, "entryUUID")) {
        list_push(&p->send, &n, "entryUUID");
        p->hide_uuid = !plus;
    }
    if (p->want_changed && !list_has(p->send, "modifyTimestamp")) {
        list_push(&p->send, &n, "modifyTimestamp");
        p->hide_modts = !plus;
    }
    if (p->want_created && !list_has(p->send, "createTimestamp")) {
        list_push(&p->send, &n, "createTimestamp");
        p->hide_createts = !plus;
    }
    /* constructed from the entry's classes and groups, and only when asked for by name, as AD does */
    p->want_pso = list_has(user, "msDS-ResultantPSO");
    if (p->want_pso && !all && !list_has(p->send, "objectClass")) {
        list_push(&p->send, &n, "objectClass");
        p->hide_classes = 1;
    }
    if (p->want_pso && !all && !list_has(p->send, "memberOf")) {
        list_push(&p->send, &n, "memberOf");
        p->hide_memberof = 1;
    }
}

static wl_attr *find_attr(wl_entry *e, const char *name)
{
    for (int i = 0; i < e->nattrs; i++)
        if (strcasecmp(e->attrs[i].name, name) == 0) return &e->attrs[i];
    return NULL;
}

static void add_attr(wl_entry *e, const char *name, const char *data, size_t len)
{
    e->attrs = realloc(e->attrs, (size_t)(e->nattrs + 1) * sizeof(wl_attr));
    wl_attr *a = &e->attrs[e->nattrs++];
    a->name = strdup(name);
    a->nvals = 1;
    a->vals = malloc(sizeof(wl_value));
    a->vals[0].len = (uint32_t)len;
    a->vals[0].data = malloc(len + 1);
    memcpy(a->vals[0].data, data, len);
    a->vals[0].data[len] = 0;
}

static void remove_attr(wl_entry *e, const char *name)
{
    for (int i = 0; i < e->nattrs; i++) {
        if (strcasecmp(e->attrs[i].name, name) == 0) {
            free(e->attrs[i].name);
            for (int j = 0; j < e->attrs[i].nvals; j++) free(e->attrs[i].vals[j].data);
            free(e->attrs[i].vals);
            memmove(&e->attrs[i], &e->attrs[i + 1], (size_t)(e->nattrs - i - 1) * sizeof(wl_attr));
            e->nattrs--;
            return;
        }
    }
}

/* slapd gives DNs with lower-case attribute types (cn=..,dc=..); AD gives them upper-case (CN=..,DC=..) */
static char *ad_dn(const char *dn)
{
    char *out = strdup(dn);
    int inType = 1;
    for (char *p = out; *p; p++) {
        if (*p == '\\' && p[1]) {
            p++;
            continue;
        }
        if (inType) {
            if (*p == '=') inType = 0;
            else *p = (char)toupper((unsigned char)*p);
        } else if (*p == ',' || *p == '+') {
            inType = 1;
        }
    }
    return out;
}

/* the DN-valued attributes the product reads */
static int is_dn_valued(const char *name)
{
    static const char *names[] = { "objectCategory", "member", "memberOf", "distinguishedName", "msDS-ResultantPSO",
                                   "msDS-PSOAppliesTo", "defaultNamingContext", "schemaNamingContext",
                                   "configurationNamingContext", "rootDomainNamingContext", "namingContexts", NULL };
    for (int i = 0; names[i]; i++)
        if (strcasecmp(names[i], name) == 0) return 1;
    return 0;
}

/* msDS-ResultantPSO of a user, as AD constructs it: of the password settings objects applied to the user itself, else of
   those applied to its groups (here its direct memberships), the one of lowest msDS-PasswordSettingsPrecedence */
static void add_resultant_pso(LDAP *ld, wl_entry *e)
{
    wl_attr *classes = find_attr(e, "objectClass"), *groups = find_attr(e, "memberOf");
    int user = 0;
    for (int i = 0; classes && i < classes->nvals; i++) {
        if (strcasecmp(classes->vals[i].data, "computer") == 0) return;
        user |= strcasecmp(classes->vals[i].data, "user") == 0;
    }
    const char *domain = e->dn ? strcasestr(e->dn, "DC=") : NULL;
    if (!user || !domain) return;

    int n = groups ? groups->nvals : 0;
    char *f = strdup("(&(objectClass=msDS-PasswordSettings)(|");
    size_t len = strlen(f);
    for (int i = -1; i < n; i++) {
        const char *dn = i < 0 ? e->dn : groups->vals[i].data;
        char *one = escaped_filter("msDS-PSOAppliesTo", (const unsigned char *)dn, strlen(dn));
        f = realloc(f, len + strlen(one) + 3);
        strcpy(f + len, one);
        len += strlen(one);
        free(one);
    }
    strcpy(f + len, "))");

    char *attrs[] = { "msDS-PasswordSettingsPrecedence", "msDS-PSOAppliesTo", NULL };
    LDAPMessage *res = NULL;
    char *best = NULL;
    long bestRank = 0;
    if (ldap_search_ext_s(ld, domain, LDAP_SCOPE_SUBTREE, f, attrs, 0, NULL, NULL, NULL, 0, &res) == LDAP_SUCCESS) {
        for (LDAPMessage *m = ldap_first_entry(ld, res); m; m = ldap_next_entry(ld, m)) {
            struct berval **prec = ldap_get_values_len(ld, m, attrs[0]), **to = ldap_get_values_len(ld, m, attrs[1]);
            int direct = 0;
            for (int i = 0; to && to[i]; i++) {
                char *v = strndup(to[i]->bv_val, to[i]->bv_len), *norm = ad_dn(v);
                direct |= strcasecmp(norm, e->dn) == 0;
                free(v);
                free(norm);
            }
            long rank = (direct ? 0 : 1L << 40) + (prec && prec[0] ? atol(prec[0]->bv_val) : 0);
            if (!best || rank < bestRank) {
                char *dn = ldap_get_dn(ld, m);
                free(best);
                best = ad_dn(dn);
                ldap_memfree(dn);
                bestRank = rank;
            }
            if (prec) ldap_value_free_len(prec);
            if (to) ldap_value_free_len(to);
        }
    }
    if (res) ldap_msgfree(res);
    free(f);
    if (best) add_attr(e, "msDS-ResultantPSO", best, strlen(best));
    free(best);
}

static void complete_entry_as_ad(LDAP *ld, wl_entry *e, const attr_plan *p)
{
    wl_attr *a;
    for (int i = 0; i < e->nattrs; i++) {
        if (!is_dn_valued(e->attrs[i].name)) continue;
        for (int j = 0; j < e->attrs[i].nvals; j++) {
            char *v = ad_dn(e->attrs[i].vals[j].data);
            free(e->attrs[i].vals[j].data);
            e->attrs[i].vals[j].data = v;
            e->attrs[i].vals[j].len = (uint32_t)strlen(v);
        }
    }
    if (p->want_guid && !find_attr(e, "objectGUID") && (a = find_attr(e, "entryUUID")) && a->nvals) {
        unsigned char g[16];
        if (uuid_text_to_ad_bytes(a->vals[0].data, g)) add_attr(e, "objectGUID", (const char *)g, 16);
    }
    if (p->want_changed && !find_attr(e, "whenChanged") && (a = find_attr(e, "modifyTimestamp")) && a->nvals) {
        char *t = ad_time(a->vals[0].data, a->vals[0].len);
        if (t) add_attr(e, "whenChanged", t, strlen(t));
        free(t);
    }
    if (p->want_created && !find_attr(e, "whenCreated") && (a = find_attr(e, "createTimestamp")) && a->nvals) {
        char *t = ad_time(a->vals[0].data, a->vals[0].len);
        if (t) add_attr(e, "whenCreated", t, strlen(t));
        free(t);
    }
    if (p->want_dn && !find_attr(e, "distinguishedName") && e->dn) add_attr(e, "distinguishedName", e->dn, strlen(e->dn));
    if (p->want_pso && !find_attr(e, "msDS-ResultantPSO")) add_resultant_pso(ld, e);
    if (p->hide_classes) remove_attr(e, "objectClass");
    if (p->hide_memberof) remove_attr(e, "memberOf");
    if (p->hide_uuid) remove_attr(e, "entryUUID");
    if (p->hide_modts) remove_attr(e, "modifyTimestamp");
    if (p->hide_createts) remove_attr(e, "createTimestamp");
}

static wl_msg *new_msg(int rc)
{
    wl_msg *m = calloc(1, sizeof *m);
    m->magic = MSG_MAGIC;
    m->rc = rc;
    return m;
}

/* LDAPMessage chain -> the stand-in's own result (entries as AD would give them, and the final result) */
static wl_msg *convert_result(LDAP *ld, LDAPMessage *res, const attr_plan *p)
{
    wl_msg *m = new_msg(LDAP_SUCCESS);
    int cap = 0;
    for (LDAPMessage *e = ldap_first_entry(ld, res); e; e = ldap_next_entry(ld, e)) {
        if (m->nentries == cap) {
            cap = cap ? cap * 2 : 16;
            m->entries = realloc(m->entries, (size_t)cap * sizeof(wl_entry));
        }
        wl_entry *we = &m->entries[m->nentries];
        memset(we, 0, sizeof *we);
        we->index = m->nentries++;
        char *dn = ldap_get_dn(ld, e);
        we->dn = dn ? ad_dn(dn) : NULL;
        if (dn) ldap_memfree(dn);
        BerElement *ber = NULL;
        for (char *an = ldap_first_attribute(ld, e, &ber); an; an = ldap_next_attribute(ld, e, ber)) {
            struct berval **vals = ldap_get_values_len(ld, e, an);
            int nv = vals ? ldap_count_values_len(vals) : 0;
            we->attrs = realloc(we->attrs, (size_t)(we->nattrs + 1) * sizeof(wl_attr));
            wl_attr *a = &we->attrs[we->nattrs++];
            a->name = strdup(an);
            a->nvals = nv;
            a->vals = calloc((size_t)nv + 1, sizeof(wl_value));
            for (int i = 0; i < nv; i++) {
                a->vals[i].len = (uint32_t)vals[i]->bv_len;
                a->vals[i].data = malloc(vals[i]->bv_len + 1);
                memcpy(a->vals[i].data, vals[i]->bv_val, vals[i]->bv_len);
                a->vals[i].data[vals[i]->bv_len] = 0;
            }
            if (vals) ldap_value_free_len(vals);
            ldap_memfree(an);
        }
        if (ber) ber_free(ber, 0);
        complete_entry_as_ad(ld, we, p);
    }
    for (int i = 0; i < m->nentries; i++) m->entries[i].msg = m;

    int err = LDAP_SUCCESS;
    char *matched = NULL, *errmsg = NULL, **refs = NULL;
    LDAPControl **ctrls = NULL;
    if (ldap_parse_result(ld, res, &err, &matched, &errmsg, &refs, &ctrls, 0) == LDAP_SUCCESS) {
        m->rc = err;
        if (matched && *matched) m->matched = strdup(matched);
        if (errmsg && *errmsg) m->errmsg = strdup(errmsg);
        if (refs) {
            int n = 0;
            for (int i = 0; refs[i]; i++) list_push(&m->referrals, &n, refs[i]);
        }
        m->ctrls = ctrls;
    }
    if (matched) ldap_memfree(matched);
    if (errmsg) ldap_memfree(errmsg);
    if (refs) ber_memvfree((void **)refs);
    return m;
}

/* one search request: resolves the base, asks for what AD's answer needs, converts the answer */
static int run_search(wl_session *s, const char *base, int scope, const char *filter, char **user_attrs, int attrsonly,
                      LDAPControl **sc, LDAPControl *extra, LDAPControl **cc, struct timeval *tv, int sizelimit, wl_msg **out)
{
    *out = NULL;
    char *target = NULL;
    int rc = resolve_dn(s, base ? base : "", &target);
    if (rc != LDAP_SUCCESS) {
        if (rc == LDAP_NO_SUCH_OBJECT) *out = new_msg(rc);
        return rc;
    }
    attr_plan plan;
    plan_attributes(user_attrs, &plan);
    load_naming_contexts(s);
    char *f = rewrite_filter(filter && *filter ? filter : "(objectClass=*)", s->schema_nc);

    int n = 0;
    while (sc && sc[n]) n++;
    LDAPControl **all = calloc((size_t)n + 2, sizeof(LDAPControl *));
    for (int i = 0; i < n; i++) all[i] = sc[i];
    if (extra) all[n++] = extra;

    LDAPMessage *res = NULL;
    rc = ldap_search_ext_s(s->ld, target, scope, f, plan.send, attrsonly, n ? all : NULL, cc, tv, sizelimit, &res);
    if (res) {
        *out = convert_result(s->ld, res, &plan);
        ldap_msgfree(res);
    }
    free(all);
    free(f);
    free(target);
    free_list(plan.send);
    return rc;
}

static struct timeval *to_timeval(const wtimeval *w, struct timeval *tv)
{
    if (!w || (w->tv_sec <= 0 && w->tv_usec <= 0)) return NULL;
    tv->tv_sec = w->tv_sec;
    tv->tv_usec = w->tv_usec;
    return tv;
}

uint32_t wl_search(void *ld, const wchar16 *base, uint32_t scope, const wchar16 *filter, wchar16 **attrs,
                   uint32_t attrsOnly, wcontrol **sctrls, wcontrol **cctrls, const wtimeval *timeout, uint32_t sizeLimit,
                   void **res)
{
    if (res) *res = NULL;
    wl_session *s = session_of(ld);
    if (!s || !res) return set_last(W_LDAP_PARAM_ERROR);
    char *base8 = w16_to_utf8(base), *filter8 = w16_to_utf8(filter);
    char **attrs8 = w16_list_to_utf8(attrs);
    LDAPControl **sc = convert_controls(sctrls, NULL), **cc = convert_controls(cctrls, NULL);
    struct timeval tvbuf, *tv = to_timeval(timeout, &tvbuf);
    wl_msg *m = NULL;
    int rc;
    pthread_mutex_lock(&s->lock);
    RUN_OP(s, rc, (m ? (wl_msgfree(m), m = NULL) : 0, run_search(s, base8, (int)scope, filter8, attrs8, (int)attrsOnly, sc, NULL, cc, tv, (int)sizeLimit, &m)));
    pthread_mutex_unlock(&s->lock);
    *res = m;
    free_ctrls(sc);
    free_ctrls(cc);
    free_list(attrs8);
    free(base8);
    free(filter8);
    return set_last(map_rc(rc));
}

void *wl_search_init_page(void *ld, const wchar16 *base, uint32_t scope, const wchar16 *filter, wchar16 **attrs,
                          uint32_t attrsOnly, wcontrol **sctrls, wcontrol **cctrls, uint32_t pageTimeLimit,
                          uint32_t totalSizeLimit, void *sortKeys)
{
    wl_session *s = session_of(ld);
    if (!s) {
        set_last(W_LDAP_PARAM_ERROR);
        return NULL;
    }
    if (sortKeys) {
        /* server-side sorting is not offered by the stand-in directory */
        set_last(0x0C);
        return NULL;
    }
    wl_page *p = calloc(1, sizeof *p);
    p->magic = PAGE_MAGIC;
    p->s = s;
    p->base = w16_to_utf8(base);
    p->scope = (int)scope;
    p->filter = w16_to_utf8(filter);
    p->attrs = w16_list_to_utf8(attrs);
    p->attrsonly = (int)attrsOnly;
    p->sctrls = convert_controls(sctrls, NULL);
    p->cctrls = convert_controls(cctrls, NULL);
    p->timelimit = (int)pageTimeLimit;
    p->sizelimit = totalSizeLimit;
    set_last(W_LDAP_SUCCESS);
    return p;
}

static wl_page *page_of(void *h)
{
    wl_page *p = h;
    return (p && p->magic == PAGE_MAGIC) ? p : NULL;
}

static int next_page_request(wl_session *s, wl_page *p, struct timeval *tv, int size, wl_msg **m)
{
    LDAPControl *pc = NULL;
    int rc = ldap_create_page_control(s->ld, (ber_int_t)size, p->cookie, 0, &pc);
    if (rc != LDAP_SUCCESS) return rc;
    struct timeval tl, *tvp = tv;
    if (!tvp && p->timelimit > 0) {
        tl.tv_sec = p->timelimit;
        tl.tv_usec = 0;
        tvp = &tl;
    }
    rc = run_search(s, p->base, p->scope, p->filter, p->attrs, p->attrsonly, p->sctrls, pc, p->cctrls, tvp, 0, m);
    ldap_control_free(pc);
    return rc;
}

uint32_t wl_get_next_page(void *ld, void *page, const wtimeval *timeout, uint32_t pageSize, uint32_t *totalCount, void **res)
{
    if (res) *res = NULL;
    if (totalCount) *totalCount = 0;
    wl_session *s = session_of(ld);
    wl_page *p = page_of(page);
    if (!s || !p || !res) return set_last(W_LDAP_PARAM_ERROR);
    if (p->done) return set_last(W_LDAP_NO_RESULTS_RETURNED);

    int size = (int)(pageSize ? pageSize : 1000);
    /* the size limit caps each page the way Windows' client applies it to the pages it fetches */
    if (p->sizelimit && p->sizelimit < (uint32_t)size) size = (int)p->sizelimit;
    struct timeval tvbuf, *tv = to_timeval(timeout, &tvbuf);
    wl_msg *m = NULL;
    int rc;
    pthread_mutex_lock(&s->lock);
    RUN_OP(s, rc, (m ? (wl_msgfree(m), m = NULL) : 0, next_page_request(s, p, tv, size, &m)));
    if (rc == LDAP_SUCCESS && m) {
        LDAPControl *rc_ctrl = m->ctrls ? ldap_control_find(LDAP_CONTROL_PAGEDRESULTS, m->ctrls, NULL) : NULL;
        ber_int_t estimate = 0;
        struct berval cookie = { 0, NULL };
        if (rc_ctrl && ldap_parse_pageresponse_control(s->ld, rc_ctrl, &estimate, &cookie) == LDAP_SUCCESS) {
            if (p->cookie) ber_bvfree(p->cookie);
            p->cookie = NULL;
            if (cookie.bv_len) p->cookie = ber_bvdup(&cookie);
            else p->done = 1;
            ber_memfree(cookie.bv_val);
            if (totalCount) *totalCount = (uint32_t)estimate;
        } else {
            p->done = 1;
        }
    }
    pthread_mutex_unlock(&s->lock);
    *res = m;
    return set_last(map_rc(rc));
}

uint32_t wl_abandon_page(void *ld, void *page)
{
    wl_session *s = session_of(ld);
    wl_page *p = page_of(page);
    if (!s || !p) return set_last(W_LDAP_PARAM_ERROR);
    pthread_mutex_lock(&s->lock);
    if (!p->done && p->cookie && s->ld) {
        /* a page request of size 0 with the cookie ends the paged search on the server (RFC 2696) */
        wl_msg *m = NULL;
        next_page_request(s, p, NULL, 0, &m);
        if (m) wl_msgfree(m);
    }
    pthread_mutex_unlock(&s->lock);
    p->magic = 0;
    free(p->base);
    free(p->filter);
    free_list(p->attrs);
    free_ctrls(p->sctrls);
    free_ctrls(p->cctrls);
    if (p->cookie) ber_bvfree(p->cookie);
    free(p);
    return set_last(W_LDAP_SUCCESS);
}

/* ---------- results ---------- */

static wl_msg *msg_of(void *res)
{
    wl_msg *m = res;
    return (m && m->magic == MSG_MAGIC) ? m : NULL;
}

void *wl_first_entry(void *ld, void *res)
{
    (void)ld;
    wl_msg *m = msg_of(res);
    if (!m) {
        set_last(W_LDAP_PARAM_ERROR);
        return NULL;
    }
    set_last(W_LDAP_SUCCESS);
    return m->nentries ? &m->entries[0] : NULL;
}

void *wl_next_entry(void *ld, void *entry)
{
    (void)ld;
    wl_entry *e = entry;
    if (!e || !msg_of(e->msg)) {
        set_last(W_LDAP_PARAM_ERROR);
        return NULL;
    }
    set_last(W_LDAP_SUCCESS);
    return e->index + 1 < e->msg->nentries ? &e->msg->entries[e->index + 1] : NULL;
}

wchar16 *wl_get_dn(void *ld, void *entry)
{
    (void)ld;
    wl_entry *e = entry;
    if (!e) {
        set_last(W_LDAP_PARAM_ERROR);
        return NULL;
    }
    set_last(W_LDAP_SUCCESS);
    return utf8_to_w16(e->dn ? e->dn : "");
}

wchar16 *wl_first_attribute(void *ld, void *entry, void **ber)
{
    (void)ld;
    wl_entry *e = entry;
    if (ber) *ber = NULL;
    if (!e || !ber) {
        set_last(W_LDAP_PARAM_ERROR);
        return NULL;
    }
    wl_iter *it = calloc(1, sizeof *it);
    it->magic = ITER_MAGIC;
    it->next = 1;
    *ber = it;
    set_last(W_LDAP_SUCCESS);
    return e->nattrs ? utf8_to_w16(e->attrs[0].name) : NULL;
}

wchar16 *wl_next_attribute(void *ld, void *entry, void *ber)
{
    (void)ld;
    wl_entry *e = entry;
    wl_iter *it = ber;
    if (!e || !it || it->magic != ITER_MAGIC) {
        set_last(W_LDAP_PARAM_ERROR);
        return NULL;
    }
    set_last(W_LDAP_SUCCESS);
    if (it->next >= e->nattrs) return NULL;
    return utf8_to_w16(e->attrs[it->next++].name);
}

wberval **wl_get_values_len(void *ld, void *entry, const wchar16 *attr)
{
    (void)ld;
    wl_entry *e = entry;
    if (!e || !attr) {
        set_last(W_LDAP_PARAM_ERROR);
        return NULL;
    }
    char *name = w16_to_utf8(attr);
    wl_attr *a = find_attr(e, name);
    free(name);
    if (!a || a->nvals == 0) {
        set_last(W_LDAP_NO_SUCH_ATTRIBUTE);
        return NULL;
    }
    /* one block: the NULL-terminated pointer array, the bervals, then the values */
    size_t total = (size_t)(a->nvals + 1) * sizeof(wberval *) + (size_t)a->nvals * sizeof(wberval);
    for (int i = 0; i < a->nvals; i++) total += a->vals[i].len + 1;
    char *block = malloc(total);
    wberval **ptrs = (wberval **)block;
    wberval *bvs = (wberval *)(block + (size_t)(a->nvals + 1) * sizeof(wberval *));
    char *data = (char *)(bvs + a->nvals);
    for (int i = 0; i < a->nvals; i++) {
        memcpy(data, a->vals[i].data, a->vals[i].len);
        data[a->vals[i].len] = 0;
        bvs[i].bv_len = a->vals[i].len;
        bvs[i].bv_val = data;
        ptrs[i] = &bvs[i];
        data += a->vals[i].len + 1;
    }
    ptrs[a->nvals] = NULL;
    set_last(W_LDAP_SUCCESS);
    return ptrs;
}

uint32_t wl_count_values_len(wberval **vals)
{
    uint32_t n = 0;
    while (vals && vals[n]) n++;
    return n;
}

uint32_t wl_value_free_len(wberval **vals)
{
    free(vals);
    return W_LDAP_SUCCESS;
}

void wl_memfree(void *block)
{
    free(block);
}

void wl_ber_free(void *ber, int freebuf)
{
    (void)freebuf;
    wl_iter *it = ber;
    if (it && it->magic == ITER_MAGIC) {
        it->magic = 0;
        free(it);
    }
}

static wcontrol **controls_to_w(LDAPControl **c)
{
    if (!c || !c[0]) return NULL;
    int n = 0;
    while (c[n]) n++;
    wcontrol **out = calloc((size_t)n + 1, sizeof(wcontrol *));
    for (int i = 0; i < n; i++) {
        wcontrol *w = calloc(1, sizeof *w);
        w->ldctl_oid = utf8_to_w16(c[i]->ldctl_oid);
        w->ldctl_iscritical = c[i]->ldctl_iscritical ? 1 : 0;
        if (c[i]->ldctl_value.bv_len) {
            w->ldctl_value.bv_len = (uint32_t)c[i]->ldctl_value.bv_len;
            w->ldctl_value.bv_val = malloc(c[i]->ldctl_value.bv_len);
            memcpy(w->ldctl_value.bv_val, c[i]->ldctl_value.bv_val, c[i]->ldctl_value.bv_len);
        }
        out[i] = w;
    }
    return out;
}

uint32_t wl_parse_result(void *ld, void *res, uint32_t *returnCode, wchar16 **matchedDN, wchar16 **errorMessage,
                         wchar16 ***referrals, wcontrol ***serverControls, unsigned char freeIt)
{
    (void)ld;
    wl_msg *m = msg_of(res);
    if (!m) return set_last(W_LDAP_PARAM_ERROR);
    if (returnCode) *returnCode = map_rc(m->rc);
    if (matchedDN) *matchedDN = m->matched ? utf8_to_w16(m->matched) : NULL;
    if (errorMessage) *errorMessage = m->errmsg ? utf8_to_w16(m->errmsg) : NULL;
    if (referrals) {
        *referrals = NULL;
        int n = list_len(m->referrals);
        if (n) {
            *referrals = calloc((size_t)n + 1, sizeof(wchar16 *));
            for (int i = 0; i < n; i++) (*referrals)[i] = utf8_to_w16(m->referrals[i]);
        }
    }
    if (serverControls) *serverControls = controls_to_w(m->ctrls);
    if (freeIt) wl_msgfree(m);
    return set_last(W_LDAP_SUCCESS);
}

uint32_t wl_value_free(wchar16 **vals)
{
    if (vals) {
        for (int i = 0; vals[i]; i++) free(vals[i]);
        free(vals);
    }
    return W_LDAP_SUCCESS;
}

uint32_t wl_controls_free(wcontrol **controls)
{
    if (controls) {
        for (int i = 0; controls[i]; i++) {
            free(controls[i]->ldctl_oid);
            free(controls[i]->ldctl_value.bv_val);
            free(controls[i]);
        }
        free(controls);
    }
    return W_LDAP_SUCCESS;
}

uint32_t wl_msgfree(void *res)
{
    wl_msg *m = msg_of(res);
    if (!m) return W_LDAP_SUCCESS;
    m->magic = 0;
    for (int i = 0; i < m->nentries; i++) {
        wl_entry *e = &m->entries[i];
        for (int j = 0; j < e->nattrs; j++) {
            for (int k = 0; k < e->attrs[j].nvals; k++) free(e->attrs[j].vals[k].data);
            free(e->attrs[j].vals);
            free(e->attrs[j].name);
        }
        free(e->attrs);
        free(e->dn);
    }
    free(m->entries);
    free(m->matched);
    free(m->errmsg);
    free_list(m->referrals);
    if (m->ctrls) ldap_controls_free(m->ctrls);
    free(m);
    return W_LDAP_SUCCESS;
}

/* ---------- error texts ---------- */

static pthread_mutex_t err_lock = PTHREAD_MUTEX_INITIALIZER;
static wchar16 *err_texts[0x62];

const wchar16 *wl_err2string(uint32_t err)
{
    if (err >= 0x62) err = W_LDAP_OTHER;
    pthread_mutex_lock(&err_lock);
    if (!err_texts[err]) err_texts[err] = utf8_to_w16(ldap_err2string(unmap_rc(err)));
    wchar16 *t = err_texts[err];
    pthread_mutex_unlock(&err_lock);
    return t;
}

/* LdapMapErrorToWin32: the Win32 error (winerror.h) Windows gives for each LDAP code */
uint32_t wl_map_error_to_win32(uint32_t e)
{
    switch (e) {
    case 0x00: return 0;     /* NO_ERROR */
    case 0x01: return 8224;  /* ERROR_DS_OPERATIONS_ERROR */
    case 0x02: return 8225;  /* ERROR_DS_PROTOCOL_ERROR */
    case 0x03: return 8226;  /* ERROR_DS_TIMELIMIT_EXCEEDED */
    case 0x04: return 8227;  /* ERROR_DS_SIZELIMIT_EXCEEDED */
    case 0x05: return 8229;  /* ERROR_DS_COMPARE_FALSE */
    case 0x06: return 8230;  /* ERROR_DS_COMPARE_TRUE */
    case 0x07: return 8231;  /* ERROR_DS_AUTH_METHOD_NOT_SUPPORTED */
    case 0x08: return 8232;  /* ERROR_DS_STRONG_AUTH_REQUIRED */
    case 0x09: return 234;   /* ERROR_MORE_DATA */
    case 0x0A: return 8235;  /* ERROR_DS_REFERRAL */
    case 0x0B: return 8228;  /* ERROR_DS_ADMIN_LIMIT_EXCEEDED */
    case 0x0C: return 8236;  /* ERROR_DS_UNAVAILABLE_CRIT_EXTENSION */
    case 0x0D: return 8237;  /* ERROR_DS_CONFIDENTIALITY_REQUIRED */
    case 0x0E: return 8232;
    case 0x10: return 8202;  /* ERROR_DS_NO_ATTRIBUTE_OR_VALUE */
    case 0x11: return 8204;  /* ERROR_DS_ATTRIBUTE_TYPE_UNDEFINED */
    case 0x12: return 8238;  /* ERROR_DS_INAPPROPRIATE_MATCHING */
    case 0x13: return 8239;  /* ERROR_DS_CONSTRAINT_VIOLATION */
    case 0x14: return 8205;  /* ERROR_DS_ATTRIBUTE_OR_VALUE_EXISTS */
    case 0x15: return 8203;  /* ERROR_DS_INVALID_ATTRIBUTE_SYNTAX */
    case 0x20: return 8240;  /* ERROR_DS_NO_SUCH_OBJECT */
    case 0x21: return 8241;  /* ERROR_DS_ALIAS_PROBLEM */
    case 0x22: return 8242;  /* ERROR_DS_INVALID_DN_SYNTAX */
    case 0x23: return 8243;  /* ERROR_DS_IS_LEAF */
    case 0x24: return 8244;  /* ERROR_DS_ALIAS_DEREF_PROBLEM */
    case 0x30: return 8233;  /* ERROR_DS_INAPPROPRIATE_AUTH */
    case 0x31: return 1326;  /* ERROR_LOGON_FAILURE */
    case 0x32: return 5;     /* ERROR_ACCESS_DENIED */
    case 0x33: return 8206;  /* ERROR_DS_BUSY */
    case 0x34: return 8207;  /* ERROR_DS_UNAVAILABLE */
    case 0x35: return 8245;  /* ERROR_DS_UNWILLING_TO_PERFORM */
    case 0x36: return 8246;  /* ERROR_DS_LOOP_DETECT */
    case 0x3C: return 8261;  /* ERROR_DS_SORT_CONTROL_MISSING */
    case 0x3D: return 8262;  /* ERROR_DS_OFFSET_RANGE_ERROR */
    case 0x40: return 8247;  /* ERROR_DS_NAMING_VIOLATION */
    case 0x41: return 8212;  /* ERROR_DS_OBJ_CLASS_VIOLATION */
    case 0x42: return 8213;  /* ERROR_DS_CANT_ON_NON_LEAF */
    case 0x43: return 8214;  /* ERROR_DS_CANT_ON_RDN */
    case 0x44: return 183;   /* ERROR_ALREADY_EXISTS */
    case 0x45: return 8215;  /* ERROR_DS_CANT_MOD_OBJ_CLASS */
    case 0x46: return 8248;  /* ERROR_DS_OBJECT_RESULTS_TOO_LARGE */
    case 0x47: return 8249;  /* ERROR_DS_AFFECTS_MULTIPLE_DSAS */
    case 0x4C: return 8341;  /* ERROR_DS_GENERIC_ERROR */
    case 0x50: return 8341;  /* ERROR_DS_GENERIC_ERROR */
    case 0x51: return 8250;  /* ERROR_DS_SERVER_DOWN */
    case 0x52: return 8251;  /* ERROR_DS_LOCAL_ERROR */
    case 0x53: return 8252;  /* ERROR_DS_ENCODING_ERROR */
    case 0x54: return 8253;  /* ERROR_DS_DECODING_ERROR */
    case 0x55: return 1460;  /* ERROR_TIMEOUT */
    case 0x56: return 8234;  /* ERROR_DS_AUTH_UNKNOWN */
    case 0x57: return 8254;  /* ERROR_DS_FILTER_UNKNOWN */
    case 0x58: return 1223;  /* ERROR_CANCELLED */
    case 0x59: return 8255;  /* ERROR_DS_PARAM_ERROR */
    case 0x5A: return 8;     /* ERROR_NOT_ENOUGH_MEMORY */
    case 0x5B: return 1227;  /* ERROR_CONNECTION_REFUSED */
    case 0x5C: return 8256;  /* ERROR_DS_NOT_SUPPORTED */
    case 0x5D: return 8258;  /* ERROR_DS_CONTROL_NOT_FOUND */
    case 0x5E: return 8257;  /* ERROR_DS_NO_RESULTS_RETURNED */
    case 0x5F: return 234;   /* ERROR_MORE_DATA */
    case 0x60: return 8259;  /* ERROR_DS_CLIENT_LOOP */
    case 0x61: return 8260;  /* ERROR_DS_REFERRAL_LIMIT_EXCEEDED */
    default: return 8341;    /* ERROR_DS_GENERIC_ERROR */
    }
}
