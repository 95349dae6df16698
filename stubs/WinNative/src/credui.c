/* Stands in for credui.dll: CredUnPackAuthenticationBufferW, for the buffers a credential
 * serialization carries: a packed KERB_INTERACTIVE_LOGON or KERB_INTERACTIVE_UNLOCK_LOGON (which
 * starts with one), its strings placed after the struct and their Buffer fields holding offsets. */
#include "winnative.h"
#include <string.h>

enum { KerbInteractiveLogon = 2, KerbWorkstationUnlockLogon = 7 };

typedef struct {
    uint16_t Length;        /* bytes */
    uint16_t MaximumLength;
    uint64_t Buffer;        /* offset from the buffer start, when packed */
} PACKED_UNICODE_STRING;

typedef struct {
    int32_t MessageType;
    PACKED_UNICODE_STRING LogonDomainName;
    PACKED_UNICODE_STRING UserName;
    PACKED_UNICODE_STRING Password;
} KERB_INTERACTIVE_LOGON;

static int in_buffer(const PACKED_UNICODE_STRING *s, DWORD cb)
{
    return s->Length % 2 == 0 && s->Buffer <= cb && s->Length <= cb - s->Buffer;
}

/* Copies one string with its terminator; *cch gets the size needed. Returns 0 when it does not fit. */
static int copy_out(const uint8_t *base, const PACKED_UNICODE_STRING *s, WCHAR *out, DWORD *cch)
{
    DWORD need = s->Length / 2 + 1, have = *cch;
    *cch = need;
    if (!out || have < need) return 0;
    memcpy(out, base + s->Buffer, s->Length);
    out[need - 1] = 0;
    return 1;
}

BOOL CredUnPackAuthenticationBufferW(DWORD flags, const void *authBuffer, DWORD cbAuthBuffer,
                                     WCHAR *userName, DWORD *cchUserName,
                                     WCHAR *domainName, DWORD *cchDomainName,
                                     WCHAR *password, DWORD *cchPassword)
{
    (void)flags;
    const KERB_INTERACTIVE_LOGON *kil = authBuffer;
    if (!kil || cbAuthBuffer < sizeof *kil || !cchUserName || !cchPassword
        || (kil->MessageType != KerbInteractiveLogon && kil->MessageType != KerbWorkstationUnlockLogon)
        || !in_buffer(&kil->LogonDomainName, cbAuthBuffer) || !in_buffer(&kil->UserName, cbAuthBuffer)
        || !in_buffer(&kil->Password, cbAuthBuffer)) {
        SET_LAST_ERROR(ERROR_INVALID_PARAMETER);
        return FALSE;
    }
    int ok = copy_out(authBuffer, &kil->UserName, userName, cchUserName);
    ok &= copy_out(authBuffer, &kil->Password, password, cchPassword);
    if (cchDomainName) ok &= copy_out(authBuffer, &kil->LogonDomainName, domainName, cchDomainName);
    if (!ok) {
        SET_LAST_ERROR(ERROR_INSUFFICIENT_BUFFER);
        return FALSE;
    }
    return TRUE;
}
