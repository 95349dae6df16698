/* Stands in for advapi32.dll: LogonUserW and GetTokenInformation (tokens), CredIsProtectedW and
 * CredProtectW (password protection), CredUnmarshalCredentialW and CredFree (marshaled user names).
 *
 * LogonUserW accepts a user whose password is set for this stand-in in the file that the environment
 * variable WINNATIVE_PASSWORDS names (default /etc/winnative/passwords): one "user:password" line per
 * user, UTF-8, where user is "name" (any domain) or "DOMAIN\name", matched without regard to case.
 * A token's user is a Linux user; its SID is the Unix user SID S-1-22-1-<uid>. */
#include "winnative.h"
#include <pwd.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define DEFAULT_PASSWORD_FILE "/etc/winnative/passwords"
#define TokenUser 1

/* 1 when "name" or "domain\name" equals the file's user field. */
static int user_matches(const char *field, const char *user, const char *domain)
{
    const char *slash = strchr(field, '\\');
    if (!slash) return strcasecmp(field, user) == 0;
    return domain && strlen(domain) == (size_t)(slash - field)
        && strncasecmp(field, domain, (size_t)(slash - field)) == 0
        && strcasecmp(slash + 1, user) == 0;
}

static int password_matches(const char *user, const char *domain, const char *password)
{
    const char *path = getenv("WINNATIVE_PASSWORDS");
    FILE *f = fopen(path && *path ? path : DEFAULT_PASSWORD_FILE, "r");
    char line[1024];
    int ok = 0;
    if (!f) return 0;
    while (!ok && fgets(line, sizeof line, f)) {
        line[strcspn(line, "\r\n")] = 0;
        char *colon = strchr(line, ':');
        if (!colon) continue;
        *colon = 0;
        ok = user_matches(line, user, domain) && strcmp(colon + 1, password) == 0;
    }
    fclose(f);
    return ok;
}

BOOL LogonUserW(const WCHAR *userName, const WCHAR *domain, const WCHAR *password,
                DWORD logonType, DWORD logonProvider, HANDLE *token)
{
    (void)logonType; (void)logonProvider;
    if (!userName || !token) {
        SET_LAST_ERROR(ERROR_INVALID_PARAMETER);
        return FALSE;
    }
    *token = NULL;
    char *u = wn_to_utf8(userName, wn_wcslen(userName));
    char *d = domain ? wn_to_utf8(domain, wn_wcslen(domain)) : NULL;
    char *p = password ? wn_to_utf8(password, wn_wcslen(password)) : strdup("");
    int ok = u && p && password_matches(u, d, p);
    struct passwd *pw = ok ? getpwnam(u) : NULL;
    free(u); free(d); free(p);
    if (!ok) {
        SET_LAST_ERROR(ERROR_LOGON_FAILURE);
        return FALSE;
    }
    /* A user with no Linux account gets a token that maps to no SID. */
    *token = wn_handle_new(WN_TOKEN, pw ? pw->pw_uid : (uid_t)-1);
    return *token != NULL;
}

typedef struct {
    uint8_t Revision;
    uint8_t SubAuthorityCount;
    uint8_t IdentifierAuthority[6];
    uint32_t SubAuthority[2];
} UNIX_USER_SID;

typedef struct {
    void *Sid;          /* SID_AND_ATTRIBUTES */
    DWORD Attributes;
} TOKEN_USER;

BOOL GetTokenInformation(HANDLE token, int infoClass, void *info, DWORD length, DWORD *returnLength)
{
    uid_t uid;
    if (!wn_handle_get(token, WN_TOKEN, &uid)) {
        SET_LAST_ERROR(ERROR_INVALID_HANDLE);
        return FALSE;
    }
    if (infoClass != TokenUser || !returnLength) {
        SET_LAST_ERROR(infoClass != TokenUser ? ERROR_NOT_SUPPORTED : ERROR_INVALID_PARAMETER);
        return FALSE;
    }
    if (uid == (uid_t)-1) {
        SET_LAST_ERROR(ERROR_NONE_MAPPED);
        return FALSE;
    }
    /* TOKEN_USER, followed in the same buffer by the SID it points to. */
    *returnLength = sizeof(TOKEN_USER) + sizeof(UNIX_USER_SID);
    if (!info || length < *returnLength) {
        SET_LAST_ERROR(ERROR_INSUFFICIENT_BUFFER);
        return FALSE;
    }
    TOKEN_USER *tu = info;
    UNIX_USER_SID *sid = (UNIX_USER_SID *)(tu + 1);
    memset(sid, 0, sizeof *sid);
    sid->Revision = 1;
    sid->SubAuthorityCount = 2;
    sid->IdentifierAuthority[5] = 22;
    sid->SubAuthority[0] = 1;
    sid->SubAuthority[1] = (uint32_t)uid;
    tu->Sid = sid;
    tu->Attributes = 0;
    return TRUE;
}

#define CredUnprotected 0

/* Nothing here protects a password, so every text is unprotected. */
BOOL CredIsProtectedW(const WCHAR *protectedCredentials, int *protectionType)
{
    if (!protectedCredentials || !protectionType) {
        SET_LAST_ERROR(ERROR_INVALID_PARAMETER);
        return FALSE;
    }
    *protectionType = CredUnprotected;
    return TRUE;
}

/* Leaves the text as it is: copies cchCredentials characters (the terminator included, as callers
 * count it) and reports it unprotected. A missing or short output buffer gets the size it needs. */
BOOL CredProtectW(BOOL asSelf, const WCHAR *credentials, DWORD cchCredentials,
                  WCHAR *protectedCredentials, DWORD *cchMax, int *protectionType)
{
    (void)asSelf;
    if (!credentials || !cchMax) {
        SET_LAST_ERROR(ERROR_INVALID_PARAMETER);
        return FALSE;
    }
    if (!protectedCredentials || *cchMax < cchCredentials) {
        *cchMax = cchCredentials;
        SET_LAST_ERROR(ERROR_INSUFFICIENT_BUFFER);
        return FALSE;
    }
    memcpy(protectedCredentials, credentials, cchCredentials * sizeof(WCHAR));
    *cchMax = cchCredentials;
    if (protectionType) *protectionType = CredUnprotected;
    return TRUE;
}

/* A marshaled credential is "@@", the type, then the data, each character carrying 6 bits (low bits
 * first) in the alphabet below. A user-name credential's data is its byte length (4 bytes) and the
 * UTF-16 name. */
enum { UsernameTargetCredential = 2, UsernameForPackedCredentials = 4 };
static const char alphabet[] = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789#-";

static int decode(const WCHAR *s, size_t chars, uint8_t *out, size_t bytes)
{
    uint32_t bits = 0;
    int nbits = 0;
    size_t n = 0;
    for (size_t i = 0; i < chars && n < bytes; i++) {
        const char *c = s[i] < 0x80 ? strchr(alphabet, (char)s[i]) : NULL;
        if (!c || !*c) return 0;
        bits |= (uint32_t)(c - alphabet) << nbits;
        nbits += 6;
        if (nbits >= 8) { out[n++] = (uint8_t)bits; bits >>= 8; nbits -= 8; }
    }
    return n == bytes;
}

typedef struct {
    WCHAR *UserName;    /* USERNAME_TARGET_CREDENTIAL_INFO */
} USERNAME_TARGET_CREDENTIAL_INFO;

BOOL CredUnmarshalCredentialW(const WCHAR *marshaled, int *credType, void **credential)
{
    size_t len = wn_wcslen(marshaled);
    const char *t = len >= 9 && marshaled[2] < 0x80 ? strchr(alphabet, (char)marshaled[2]) : NULL;
    uint32_t size;
    if (!credType || !credential || !t || !*t || marshaled[0] != '@' || marshaled[1] != '@'
        || (t - alphabet != UsernameTargetCredential && t - alphabet != UsernameForPackedCredentials)
        || !decode(marshaled + 3, 6, (uint8_t *)&size, 4) || size % 2 != 0 || size > (len - 9) * 6 / 8) {
        SET_LAST_ERROR(ERROR_INVALID_PARAMETER);
        return FALSE;
    }
    USERNAME_TARGET_CREDENTIAL_INFO *info = calloc(1, sizeof *info + size + sizeof(WCHAR));
    if (!info) return FALSE;
    info->UserName = (WCHAR *)(info + 1);
    if (!decode(marshaled + 9, len - 9, (uint8_t *)info->UserName, size)) {
        free(info);
        SET_LAST_ERROR(ERROR_INVALID_PARAMETER);
        return FALSE;
    }
    *credType = (int)(t - alphabet);
    *credential = info;
    return TRUE;
}

void CredFree(void *buffer)
{
    free(buffer);
}
