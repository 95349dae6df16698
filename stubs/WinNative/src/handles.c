/* Stands in for the Windows kernel object handles behind tokens and LSA connections, and holds the
 * UTF-16 helpers the other stand-in files share. */
#include "winnative.h"
#include <pthread.h>
#include <stdlib.h>
#include <string.h>

#define WN_MAX_HANDLES 256
/* Handle values look like Windows ones: multiples of 4, never 0. */
#define WN_HANDLE_BASE 0x1000

static struct { int kind; uid_t uid; } table[WN_MAX_HANDLES];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

HANDLE wn_handle_new(int kind, uid_t uid)
{
    HANDLE h = NULL;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < WN_MAX_HANDLES; i++) {
        if (table[i].kind == 0) {
            table[i].kind = kind;
            table[i].uid = uid;
            h = (HANDLE)(uintptr_t)(WN_HANDLE_BASE + 4 * i);
            break;
        }
    }
    pthread_mutex_unlock(&lock);
    return h;
}

static int slot_of(HANDLE h)
{
    uintptr_t v = (uintptr_t)h;
    if (v < WN_HANDLE_BASE || (v - WN_HANDLE_BASE) % 4 != 0) return -1;
    uintptr_t i = (v - WN_HANDLE_BASE) / 4;
    return i < WN_MAX_HANDLES ? (int)i : -1;
}

int wn_handle_get(HANDLE h, int kind, uid_t *uid)
{
    int ok = 0, i = slot_of(h);
    pthread_mutex_lock(&lock);
    if (i >= 0 && table[i].kind != 0 && (kind == 0 || table[i].kind == kind)) {
        if (uid) *uid = table[i].uid;
        ok = 1;
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

int wn_handle_close(HANDLE h, int kind)
{
    int ok = 0, i = slot_of(h);
    pthread_mutex_lock(&lock);
    if (i >= 0 && table[i].kind != 0 && (kind == 0 || table[i].kind == kind)) {
        table[i].kind = 0;
        ok = 1;
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

size_t wn_wcslen(const WCHAR *s)
{
    size_t n = 0;
    if (s) while (s[n]) n++;
    return n;
}

char *wn_to_utf8(const WCHAR *s, size_t n)
{
    char *out = malloc(n * 3 + 1), *p = out;
    if (!out) return NULL;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *p++ = (char)c;
        else if (c < 0x800) { *p++ = (char)(0xC0 | c >> 6); *p++ = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { *p++ = (char)(0xE0 | c >> 12); *p++ = (char)(0x80 | (c >> 6 & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
        else { *p++ = (char)(0xF0 | c >> 18); *p++ = (char)(0x80 | (c >> 12 & 0x3F)); *p++ = (char)(0x80 | (c >> 6 & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
    }
    *p = 0;
    return out;
}

WCHAR *wn_from_utf8(const char *s, size_t *units)
{
    size_t len = strlen(s), n = 0;
    WCHAR *out = malloc((len + 1) * sizeof(WCHAR));
    if (!out) return NULL;
    for (size_t i = 0; i < len;) {
        unsigned char b = (unsigned char)s[i];
        uint32_t c;
        int extra = b < 0x80 ? 0 : b < 0xE0 ? 1 : b < 0xF0 ? 2 : 3;
        c = extra == 0 ? b : extra == 1 ? (b & 0x1F) : extra == 2 ? (b & 0x0F) : (b & 0x07);
        for (i++; extra > 0 && i < len; extra--, i++) c = c << 6 | ((unsigned char)s[i] & 0x3F);
        if (c >= 0x10000) { c -= 0x10000; out[n++] = (WCHAR)(0xD800 + (c >> 10)); out[n++] = (WCHAR)(0xDC00 + (c & 0x3FF)); }
        else out[n++] = (WCHAR)c;
    }
    out[n] = 0;
    if (units) *units = n;
    return out;
}
