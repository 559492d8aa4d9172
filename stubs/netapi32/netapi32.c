/*
 * Stands in for Windows' netapi32.dll on Linux: the functions the product declares (ValdaTec.PInvoke.NetApi32 and
 * ZenveLin.PInvoke.NetApi32Externals): DsGetDcName, NetApiBufferFree and NetUserChangePassword, with Windows' calling
 * shapes (UTF-16 arguments, DOMAIN_CONTROLLER_INFO in one NetApiBuffer block freed by NetApiBufferFree).
 * They answer for this machine's stand-in domain, whose controller is the OpenLDAP server of stubs/ad, named by the
 * settings (environment variables):
 *   GARSAVIA_AD_HOST    the domain controller's host name   (default dc01.garsavia.test)
 *   GARSAVIA_AD_DOMAIN  the domain's DNS name               (default garsavia.test)
 *   GARSAVIA_AD_NETBIOS the domain's flat (NetBIOS) name    (default GARSAVIA)
 *   GARSAVIA_AD_PORT    the controller's LDAP port          (default 389)
 *   GARSAVIA_AD_SITE    the site of controller and client   (default Default-First-Site-Name)
 * The controller is located as Windows does it: it must answer on LDAP (its rootDSE gives the domain; the domain
 * head's objectGUID gives DomainGuid), its address comes from name resolution.
 */
#define _GNU_SOURCE
#include <arpa/inet.h>
#include <netdb.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/socket.h>

#include <lber.h>
#include <ldap.h>

#define NA_API __attribute__((visibility("default")))

typedef uint16_t wchar16;

typedef struct wguid {
    uint32_t Data1;
    uint16_t Data2;
    uint16_t Data3;
    unsigned char Data4[8];
} wguid;

/* DOMAIN_CONTROLLER_INFO */
typedef struct domain_controller_info {
    char *DomainControllerName; /* TCHAR strings: UTF-8 here (see DsGetDcName) */
    char *DomainControllerAddress;
    uint32_t DomainControllerAddressType;
    wguid DomainGuid;
    char *DomainName;
    char *DnsForestName;
    uint32_t Flags;
    char *DcSiteName;
    char *ClientSiteName;
} domain_controller_info;

#define ERROR_SUCCESS 0
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_INVALID_PASSWORD 86
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INVALID_FLAGS 1004
#define ERROR_NO_SUCH_DOMAIN 1355
#define NERR_UserNotFound 2221
#define NERR_PasswordTooShort 2245
#define NERR_DCNotFound 2453

#define DS_IS_FLAT_NAME 0x00010000u
#define DS_IS_DNS_NAME 0x00020000u
#define DS_RETURN_DNS_NAME 0x40000000u
#define DS_RETURN_FLAT_NAME 0x80000000u

#define DS_INET_ADDRESS 1

/* DS_PDC_FLAG | DS_GC_FLAG | DS_LDAP_FLAG | DS_DS_FLAG | DS_KDC_FLAG | DS_TIMESERV_FLAG | DS_CLOSEST_FLAG | DS_WRITABLE_FLAG */
#define DC_ROLE_FLAGS 0x000001FDu
#define DS_DNS_CONTROLLER_FLAG 0x20000000u
#define DS_DNS_DOMAIN_FLAG 0x40000000u
#define DS_DNS_FOREST_FLAG 0x80000000u

static const char *env_or(const char *name, const char *def)
{
    const char *v = getenv(name);
    return (v && *v) ? v : def;
}

static char *w16_to_utf8(const wchar16 *s)
{
    if (!s) return NULL;
    size_t n = 0;
    while (s[n]) n++;
    char *out = malloc(n * 3 + 1), *o = out;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c <= 0xDBFF && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] <= 0xDFFF) {
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
            *o++ = (char)(0xF0 | (c >> 18));
            *o++ = (char)(0x80 | ((c >> 12) & 0x3F));
            *o++ = (char)(0x80 | ((c >> 6) & 0x3F));
            *o++ = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x80) *o++ = (char)c;
        else if (c < 0x800) {
            *o++ = (char)(0xC0 | (c >> 6));
            *o++ = (char)(0x80 | (c & 0x3F));
        } else {
            *o++ = (char)(0xE0 | (c >> 12));
            *o++ = (char)(0x80 | ((c >> 6) & 0x3F));
            *o++ = (char)(0x80 | (c & 0x3F));
        }
    }
    *o = 0;
    return out;
}

/* Writes a (host, domain or site) name as a UTF-8 string; returns the bytes used. */
static size_t name_put(char *dst, const char *s)
{
    size_t n = strlen(s);
    memcpy(dst, s, n + 1);
    return n + 1;
}

static int same_name(const char *a, const char *b)
{
    size_t la = strlen(a), lb = strlen(b);
    while (la && a[la - 1] == '.') la--;
    while (lb && b[lb - 1] == '.') lb--;
    return la == lb && strncasecmp(a, b, la) == 0;
}

static int ldap_port(void)
{
    return atoi(env_or("GARSAVIA_AD_PORT", "389"));
}

static LDAP *open_dc(const char *host)
{
    char uri[600];
    snprintf(uri, sizeof uri, "ldap://%s:%d", host, ldap_port());
    LDAP *ld = NULL;
    if (ldap_initialize(&ld, uri) != LDAP_SUCCESS) return NULL;
    int v = LDAP_VERSION3;
    ldap_set_option(ld, LDAP_OPT_PROTOCOL_VERSION, &v);
    struct timeval tv = { 3, 0 };
    ldap_set_option(ld, LDAP_OPT_NETWORK_TIMEOUT, &tv);
    ldap_set_option(ld, LDAP_OPT_TIMEOUT, &tv);
    return ld;
}

static char *first_value(LDAP *ld, LDAPMessage *e, const char *attr, size_t *len)
{
    struct berval **vals = ldap_get_values_len(ld, e, attr);
    if (!vals || !vals[0]) {
        if (vals) ldap_value_free_len(vals);
        return NULL;
    }
    char *v = malloc(vals[0]->bv_len + 1);
    memcpy(v, vals[0]->bv_val, vals[0]->bv_len);
    v[vals[0]->bv_len] = 0;
    if (len) *len = vals[0]->bv_len;
    ldap_value_free_len(vals);
    return v;
}

/* LDAP ping of the controller: its default naming context and the domain's GUID */
static int ping_dc(const char *host, wguid *guid)
{
    memset(guid, 0, sizeof *guid);
    LDAP *ld = open_dc(host);
    if (!ld) return 0;
    struct berval anon = { 0, NULL };
    int ok = 0;
    if (ldap_sasl_bind_s(ld, NULL, LDAP_SASL_SIMPLE, &anon, NULL, NULL, NULL) == LDAP_SUCCESS) {
        char *rootAttrs[] = { "defaultNamingContext", NULL };
        LDAPMessage *res = NULL;
        struct timeval tv = { 3, 0 };
        char *nc = NULL;
        if (ldap_search_ext_s(ld, "", LDAP_SCOPE_BASE, "(objectClass=*)", rootAttrs, 0, NULL, NULL, &tv, 0, &res) == LDAP_SUCCESS) {
            LDAPMessage *e = ldap_first_entry(ld, res);
            if (e) nc = first_value(ld, e, "defaultNamingContext", NULL);
        }
        if (res) ldap_msgfree(res);
        res = NULL;
        if (nc) {
            ok = 1;
            char *headAttrs[] = { "objectGUID", "entryUUID", NULL };
            if (ldap_search_ext_s(ld, nc, LDAP_SCOPE_BASE, "(objectClass=*)", headAttrs, 0, NULL, NULL, &tv, 0, &res) == LDAP_SUCCESS) {
                LDAPMessage *e = ldap_first_entry(ld, res);
                size_t len = 0;
                char *g = e ? first_value(ld, e, "objectGUID", &len) : NULL;
                if (g && len == 16) memcpy(guid, g, 16); /* AD's byte order is GUID's in-memory layout */
                else if (e) {
                    char *u = first_value(ld, e, "entryUUID", NULL);
                    if (u) {
                        unsigned int b[16];
                        if (sscanf(u, "%2x%2x%2x%2x-%2x%2x-%2x%2x-%2x%2x-%2x%2x%2x%2x%2x%2x", &b[0], &b[1], &b[2], &b[3], &b[4],
                                   &b[5], &b[6], &b[7], &b[8], &b[9], &b[10], &b[11], &b[12], &b[13], &b[14], &b[15]) == 16) {
                            guid->Data1 = (b[0] << 24) | (b[1] << 16) | (b[2] << 8) | b[3];
                            guid->Data2 = (uint16_t)((b[4] << 8) | b[5]);
                            guid->Data3 = (uint16_t)((b[6] << 8) | b[7]);
                            for (int i = 0; i < 8; i++) guid->Data4[i] = (unsigned char)b[8 + i];
                        }
                        free(u);
                    }
                }
                free(g);
            }
            if (res) ldap_msgfree(res);
            free(nc);
        }
    }
    ldap_unbind_ext_s(ld, NULL, NULL);
    return ok;
}

static int resolve_address(const char *host, char *out, size_t outlen)
{
    struct addrinfo hints, *ai = NULL;
    memset(&hints, 0, sizeof hints);
    hints.ai_family = AF_UNSPEC;
    hints.ai_socktype = SOCK_STREAM;
    if (getaddrinfo(host, NULL, &hints, &ai) != 0 || !ai) return 0;
    const void *addr = ai->ai_family == AF_INET ? (const void *)&((struct sockaddr_in *)ai->ai_addr)->sin_addr
                                                : (const void *)&((struct sockaddr_in6 *)ai->ai_addr)->sin6_addr;
    int ok = inet_ntop(ai->ai_family, addr, out, (socklen_t)outlen) != NULL;
    freeaddrinfo(ai);
    return ok;
}

static uint32_t get_dc_name(const wchar16 *computerName, const wchar16 *domainName, const wguid *domainGuid,
                            const wchar16 *siteName, uint32_t flags, domain_controller_info **info)
{
    (void)computerName;
    (void)domainGuid;
    (void)siteName;
    if (!info) return ERROR_INVALID_PARAMETER;
    *info = NULL;
    if ((flags & DS_RETURN_DNS_NAME) && (flags & DS_RETURN_FLAT_NAME)) return ERROR_INVALID_FLAGS;
    if ((flags & DS_IS_DNS_NAME) && (flags & DS_IS_FLAT_NAME)) return ERROR_INVALID_FLAGS;

    const char *dnsDomain = env_or("GARSAVIA_AD_DOMAIN", "garsavia.test");
    const char *flatDomain = env_or("GARSAVIA_AD_NETBIOS", "GARSAVIA");
    const char *host = env_or("GARSAVIA_AD_HOST", "dc01.garsavia.test");
    const char *site = env_or("GARSAVIA_AD_SITE", "Default-First-Site-Name");

    char *asked = w16_to_utf8(domainName);
    if (asked && *asked) {
        int isDns = same_name(asked, dnsDomain), isFlat = same_name(asked, flatDomain);
        if ((flags & DS_IS_DNS_NAME) && !isDns) isFlat = 0;
        if ((flags & DS_IS_FLAT_NAME) && !isFlat) isDns = 0;
        if (!isDns && !isFlat) {
            free(asked);
            return ERROR_NO_SUCH_DOMAIN;
        }
    }
    free(asked);

    wguid guid;
    if (!ping_dc(host, &guid)) return ERROR_NO_SUCH_DOMAIN;

    char address[INET6_ADDRSTRLEN + 2] = "\\\\";
    if (!resolve_address(host, address + 2, sizeof address - 2)) return ERROR_NO_SUCH_DOMAIN;

    int flat = (flags & DS_RETURN_FLAT_NAME) != 0;
    char dcName[300];
    if (flat) {
        char label[64];
        size_t i = 0;
        for (; host[i] && host[i] != '.' && i < sizeof label - 1; i++) label[i] = (char)((host[i] >= 'a' && host[i] <= 'z') ? host[i] - 32 : host[i]);
        label[i] = 0;
        snprintf(dcName, sizeof dcName, "\\\\%s", label);
    } else {
        snprintf(dcName, sizeof dcName, "\\\\%s", host);
    }
    const char *domainOut = flat ? flatDomain : dnsDomain;

    size_t chars = strlen(dcName) + strlen(address) + strlen(domainOut) + strlen(dnsDomain) + 2 * strlen(site) + 6;
    domain_controller_info *dci = calloc(1, sizeof *dci + chars);
    if (!dci) return ERROR_NOT_ENOUGH_MEMORY;
    char *p = (char *)(dci + 1);
    dci->DomainControllerName = p;
    p += name_put(p, dcName);
    dci->DomainControllerAddress = p;
    p += name_put(p, address);
    dci->DomainControllerAddressType = DS_INET_ADDRESS;
    dci->DomainGuid = guid;
    dci->DomainName = p;
    p += name_put(p, domainOut);
    dci->DnsForestName = p;
    p += name_put(p, dnsDomain);
    dci->Flags = DC_ROLE_FLAGS | DS_DNS_FOREST_FLAG | (flat ? 0 : DS_DNS_CONTROLLER_FLAG | DS_DNS_DOMAIN_FLAG);
    dci->DcSiteName = p;
    p += name_put(p, site);
    dci->ClientSiteName = p;
    name_put(p, site);
    *info = dci;
    return ERROR_SUCCESS;
}

/*
 * The product imports the undecorated name (Unicode arguments) and reads DOMAIN_CONTROLLER_INFO's strings as
 * LPTStr, which Mono marshals on Linux as UTF-8 (on Windows as UTF-16): this entry answers with TCHAR strings of this
 * platform, UTF-8. (No DsGetDcNameW is exported: Mono would bind that one first for a Unicode import.)
 */
NA_API uint32_t DsGetDcName(const wchar16 *ComputerName, const wchar16 *DomainName, const wguid *DomainGuid,
                            const wchar16 *SiteName, uint32_t Flags, domain_controller_info **DomainControllerInfo)
{
    return get_dc_name(ComputerName, DomainName, DomainGuid, SiteName, Flags, DomainControllerInfo);
}

NA_API uint32_t NetApiBufferFree(void *Buffer)
{
    free(Buffer);
    return ERROR_SUCCESS;
}

/*
 * Changes a domain user's password, knowing the old one: the user (sAMAccountName) is looked up on the domain's
 * controller, binds with the old password, and changes it with the LDAP password modify operation (RFC 3062).
 */
NA_API uint32_t NetUserChangePassword(const wchar16 *domainname, const wchar16 *username, const wchar16 *oldpassword,
                                      const wchar16 *newpassword)
{
    if (!username || !oldpassword || !newpassword) return ERROR_INVALID_PARAMETER;
    char *domain = w16_to_utf8(domainname);
    if (domain && *domain) {
        const char *d = domain;
        while (*d == '\\') d++;
        if (!same_name(d, env_or("GARSAVIA_AD_DOMAIN", "garsavia.test")) && !same_name(d, env_or("GARSAVIA_AD_NETBIOS", "GARSAVIA")) &&
            !same_name(d, env_or("GARSAVIA_AD_HOST", "dc01.garsavia.test"))) {
            free(domain);
            return ERROR_NO_SUCH_DOMAIN;
        }
    }
    free(domain);

    char *user = w16_to_utf8(username), *oldpw = w16_to_utf8(oldpassword), *newpw = w16_to_utf8(newpassword);
    uint32_t result = NERR_DCNotFound;
    LDAP *ld = open_dc(env_or("GARSAVIA_AD_HOST", "dc01.garsavia.test"));
    struct berval anon = { 0, NULL };
    if (ld && ldap_sasl_bind_s(ld, NULL, LDAP_SASL_SIMPLE, &anon, NULL, NULL, NULL) == LDAP_SUCCESS) {
        char *rootAttrs[] = { "defaultNamingContext", NULL };
        LDAPMessage *res = NULL;
        char *nc = NULL, *dn = NULL;
        if (ldap_search_ext_s(ld, "", LDAP_SCOPE_BASE, "(objectClass=*)", rootAttrs, 0, NULL, NULL, NULL, 0, &res) == LDAP_SUCCESS) {
            LDAPMessage *e = ldap_first_entry(ld, res);
            if (e) nc = first_value(ld, e, "defaultNamingContext", NULL);
        }
        if (res) ldap_msgfree(res);
        res = NULL;
        result = NERR_UserNotFound;
        if (nc) {
            char filter[600], escaped[400];
            size_t o = 0;
            for (const char *c = user; *c && o < sizeof escaped - 4; c++) {
                if (*c == '*' || *c == '(' || *c == ')' || *c == '\\') o += (size_t)sprintf(escaped + o, "\\%02x", (unsigned char)*c);
                else escaped[o++] = *c;
            }
            escaped[o] = 0;
            snprintf(filter, sizeof filter, "(&(objectClass=user)(sAMAccountName=%s))", escaped);
            char *noAttrs[] = { LDAP_NO_ATTRS, NULL };
            if (ldap_search_ext_s(ld, nc, LDAP_SCOPE_SUBTREE, filter, noAttrs, 0, NULL, NULL, NULL, 0, &res) == LDAP_SUCCESS) {
                LDAPMessage *e = ldap_first_entry(ld, res);
                if (e) dn = ldap_get_dn(ld, e);
            }
            if (res) ldap_msgfree(res);
            free(nc);
        }
        if (dn) {
            struct berval oldbv = { strlen(oldpw), oldpw }, newbv = { strlen(newpw), newpw }, dnbv = { strlen(dn), dn };
            if (ldap_sasl_bind_s(ld, dn, LDAP_SASL_SIMPLE, &oldbv, NULL, NULL, NULL) != LDAP_SUCCESS) {
                result = ERROR_INVALID_PASSWORD;
            } else {
                struct berval gen = { 0, NULL };
                int rc = ldap_passwd_s(ld, &dnbv, &oldbv, &newbv, &gen, NULL, NULL);
                if (gen.bv_val) ber_memfree(gen.bv_val);
                result = rc == LDAP_SUCCESS ? ERROR_SUCCESS : rc == LDAP_CONSTRAINT_VIOLATION ? NERR_PasswordTooShort : ERROR_INVALID_PASSWORD;
            }
            ldap_memfree(dn);
        }
    }
    if (ld) ldap_unbind_ext_s(ld, NULL, NULL);
    free(user);
    free(oldpw);
    free(newpw);
    return result;
}
