/* Stands in for wtsapi32.dll: the Remote Desktop Services session calls (WTSQuerySessionInformationW,
 * WTSFreeMemory, WTSQueryUserToken, WTSDisconnectSession). This machine has session 0, where services
 * run and no user is logged on, and the console session 1, whose user is the user running this
 * process. WTS_CURRENT_SESSION (-1) is the console session. */
#include "winnative.h"
#include <pwd.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define WTS_CURRENT_SESSION 0xFFFFFFFFu
#define CONSOLE_SESSION 1u

enum { WTSSessionId = 4, WTSUserName = 5, WTSDomainName = 7, WTSConnectState = 8, WTSClientName = 10 };
enum { WTSActive = 0, WTSDisconnected = 4 };

/* Set by WTSDisconnectSession; nothing here reconnects the console. */
static volatile int console_disconnected;

static int session_has_user(DWORD session)
{
    return session == CONSOLE_SESSION || session == WTS_CURRENT_SESSION;
}

/* Hands out a malloc'd UTF-16 copy of a UTF-8 string, as WTSQuerySessionInformationW does. */
static BOOL give_string(const char *s, WCHAR **buffer, DWORD *bytes)
{
    size_t units;
    WCHAR *w = wn_from_utf8(s, &units);
    if (!w) return FALSE;
    *buffer = w;
    *bytes = (DWORD)((units + 1) * sizeof(WCHAR));
    return TRUE;
}

static BOOL give_dword(DWORD value, WCHAR **buffer, DWORD *bytes)
{
    DWORD *p = malloc(sizeof(DWORD));
    if (!p) return FALSE;
    *p = value;
    *buffer = (WCHAR *)p;
    *bytes = sizeof(DWORD);
    return TRUE;
}

BOOL WTSQuerySessionInformationW(HANDLE server, DWORD session, int infoClass, WCHAR **buffer, DWORD *bytes)
{
    (void)server;
    if (!buffer || !bytes || (session != 0 && !session_has_user(session))) {
        SET_LAST_ERROR(ERROR_INVALID_PARAMETER);
        return FALSE;
    }
    switch (infoClass) {
    case WTSSessionId:
        return give_dword(session == WTS_CURRENT_SESSION ? CONSOLE_SESSION : session, buffer, bytes);
    case WTSUserName: {
        struct passwd *pw = session_has_user(session) ? getpwuid(getuid()) : NULL;
        return give_string(pw ? pw->pw_name : "", buffer, bytes);
    }
    case WTSDomainName: {
        /* A local account's domain is the computer name: the host name up to its first dot. */
        char host[256] = "";
        if (session_has_user(session)) {
            gethostname(host, sizeof host - 1);
            host[strcspn(host, ".")] = 0;
        }
        return give_string(host, buffer, bytes);
    }
    case WTSConnectState:
        return give_dword(session != 0 && console_disconnected ? WTSDisconnected : WTSActive, buffer, bytes);
    case WTSClientName:
        /* The console has no client. */
        return give_string("", buffer, bytes);
    default:
        SET_LAST_ERROR(ERROR_NOT_SUPPORTED);
        return FALSE;
    }
}

void WTSFreeMemory(void *memory)
{
    free(memory);
}

BOOL WTSQueryUserToken(DWORD session, HANDLE *token)
{
    if (!token) {
        SET_LAST_ERROR(ERROR_INVALID_PARAMETER);
        return FALSE;
    }
    *token = NULL;
    if (session != CONSOLE_SESSION) {
        /* Session 0 has no logged-on user; no other session exists. */
        SET_LAST_ERROR(session == 0 ? ERROR_NO_TOKEN : ERROR_INVALID_PARAMETER);
        return FALSE;
    }
    *token = wn_handle_new(WN_TOKEN, getuid());
    return *token != NULL;
}

BOOL WTSDisconnectSession(HANDLE server, DWORD session, BOOL wait)
{
    (void)server; (void)wait;
    if (!session_has_user(session)) {
        SET_LAST_ERROR(ERROR_INVALID_PARAMETER);
        return FALSE;
    }
    console_disconnected = 1;
    return TRUE;
}
