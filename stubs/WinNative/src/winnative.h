/* Shared declarations of the WinNative stand-in (libwinnative.so), which Mono loads in place of the
 * Windows DLLs user32, wtsapi32, advapi32, kernel32, secur32 and credui (see ../WinNative.dllmap.config).
 * Windows types are spelled with fixed-size C types: WCHAR is UTF-16 (Mono marshals Unicode strings
 * so), BOOL is a 32-bit int, and the last error is errno (what Mono reads for SetLastError = true). */
#ifndef WINNATIVE_H
#define WINNATIVE_H

#include <errno.h>
#include <stddef.h>
#include <stdint.h>
#include <sys/types.h>

typedef int32_t BOOL;
typedef uint32_t DWORD;
typedef uint16_t WCHAR;
typedef void *HANDLE;
typedef int32_t NTSTATUS;

#define TRUE 1
#define FALSE 0

/* Win32 error codes set as the last error. */
#define ERROR_INVALID_HANDLE 6
#define ERROR_NOT_SUPPORTED 50
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_TOKEN 1008
#define ERROR_LOGON_FAILURE 1326
#define ERROR_NONE_MAPPED 1332

#define SET_LAST_ERROR(e) (errno = (e))

/* Handles (tokens, LSA connections) live in one table, so a handle made by one stand-in DLL is known
 * to the others (a token from LogonUserW is closed by CloseHandle). */
enum winnative_kind { WN_TOKEN = 1, WN_LSA = 2 };
#pragma GCC visibility push(hidden)
HANDLE wn_handle_new(int kind, uid_t uid);
/* Returns 1 and the uid when h is an open handle of that kind (kind 0: any kind). */
int wn_handle_get(HANDLE h, int kind, uid_t *uid);
int wn_handle_close(HANDLE h, int kind);

/* UTF-16 string helpers. */
size_t wn_wcslen(const WCHAR *s);
/* UTF-16 (n units) to a malloc'd UTF-8 string. */
char *wn_to_utf8(const WCHAR *s, size_t n);
/* UTF-8 to a malloc'd, NUL-terminated UTF-16 string; *units gets its length without the NUL. */
WCHAR *wn_from_utf8(const char *s, size_t *units);
#pragma GCC visibility pop

#endif
