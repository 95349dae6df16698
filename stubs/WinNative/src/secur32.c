/* Stands in for secur32.dll: the untrusted LSA connection GetSerialization uses to look up the
 * authentication package id (LsaConnectUntrusted, LsaLookupAuthenticationPackage,
 * LsaDeregisterLogonProcess). Package ids are positions in the list below. */
#include "winnative.h"
#include <string.h>
#include <strings.h>

#define STATUS_SUCCESS 0
#define STATUS_INVALID_HANDLE ((NTSTATUS)0xC0000008)
#define STATUS_INVALID_PARAMETER ((NTSTATUS)0xC000000D)
#define STATUS_NO_SUCH_PACKAGE ((NTSTATUS)0xC00000FE)
#define STATUS_INSUFFICIENT_RESOURCES ((NTSTATUS)0xC000009A)

typedef struct {
    uint16_t Length;        /* bytes, without a terminator */
    uint16_t MaximumLength;
    char *Buffer;
} LSA_STRING;

static const char *const packages[] = { "Negotiate", "Kerberos", "MICROSOFT_AUTHENTICATION_PACKAGE_V1_0" };

NTSTATUS LsaConnectUntrusted(HANDLE *lsaHandle)
{
    if (!lsaHandle) return STATUS_INVALID_PARAMETER;
    *lsaHandle = wn_handle_new(WN_LSA, 0);
    return *lsaHandle ? STATUS_SUCCESS : STATUS_INSUFFICIENT_RESOURCES;
}

NTSTATUS LsaLookupAuthenticationPackage(HANDLE lsaHandle, const LSA_STRING *packageName, DWORD *authenticationPackage)
{
    if (!wn_handle_get(lsaHandle, WN_LSA, NULL)) return STATUS_INVALID_HANDLE;
    if (!packageName || !packageName->Buffer || !authenticationPackage) return STATUS_INVALID_PARAMETER;
    for (DWORD i = 0; i < sizeof packages / sizeof packages[0]; i++) {
        if (strlen(packages[i]) == packageName->Length
            && strncasecmp(packages[i], packageName->Buffer, packageName->Length) == 0) {
            *authenticationPackage = i;
            return STATUS_SUCCESS;
        }
    }
    return STATUS_NO_SUCH_PACKAGE;
}

NTSTATUS LsaDeregisterLogonProcess(HANDLE lsaHandle)
{
    return wn_handle_close(lsaHandle, WN_LSA) ? STATUS_SUCCESS : STATUS_INVALID_HANDLE;
}
