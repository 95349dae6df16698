/* Stands in for kernel32.dll: RtlMoveMemory (KerberosHelper's CopyMemory), CloseHandle (tokens) and
 * WTSGetActiveConsoleSessionId (the console is session 1, as in wtsapi32.c). */
#include "winnative.h"
#include <string.h>

/* The length is read as 32 bits: callers declare it as a 32-bit int, so the upper half of the
 * register is not theirs to set. */
void RtlMoveMemory(void *destination, const void *source, uint32_t length)
{
    memmove(destination, source, length);
}

BOOL CloseHandle(HANDLE handle)
{
    if (!wn_handle_close(handle, 0)) {
        SET_LAST_ERROR(ERROR_INVALID_HANDLE);
        return FALSE;
    }
    return TRUE;
}

DWORD WTSGetActiveConsoleSessionId(void)
{
    return 1;
}
