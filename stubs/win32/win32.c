/*
 * Stand-in for the Windows kernel32, user32 and advapi32 entries that FennoVel.exe P/Invokes, for
 * machines without Windows. setup.sh maps those DLLs here in Mono's machine configuration. Only the
 * entries that are called exist, under their Windows names: LoadLibraryW really loads the library
 * (dlopen); the rest answer as a system without these facilities does.
 */
#include <dlfcn.h>
#include <stdint.h>
#include <stdlib.h>

/* UTF-16 (as Mono marshals CharSet.Unicode strings) to UTF-8 for dlopen. */
static char *utf8(const uint16_t *text)
{
    size_t length = 0;
    while (text[length]) length++;
    char *out = malloc(length * 3 + 1), *at = out;
    for (size_t i = 0; i < length; i++) {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && text[i + 1] >= 0xDC00 && text[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        if (c < 0x80) *at++ = (char)c;
        else if (c < 0x800) { *at++ = (char)(0xC0 | c >> 6); *at++ = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { *at++ = (char)(0xE0 | c >> 12); *at++ = (char)(0x80 | (c >> 6 & 0x3F)); *at++ = (char)(0x80 | (c & 0x3F)); }
        else { *at++ = (char)(0xF0 | c >> 18); *at++ = (char)(0x80 | (c >> 12 & 0x3F)); *at++ = (char)(0x80 | (c >> 6 & 0x3F)); *at++ = (char)(0x80 | (c & 0x3F)); }
    }
    *at = 0;
    return out;
}

/*
 * The SQLite that SqliteRuntime extracts has the SONAME libe_sqlite3.so, so Mono's later
 * DllImport("e_sqlite3") of SQLitePCLRaw's provider gets this same copy, as Windows finds a loaded
 * DLL by its name.
 */
void *LoadLibraryW(const uint16_t *path)
{
    if (!path) return NULL;
    char *name = utf8(path);
    void *handle = dlopen(name, RTLD_NOW | RTLD_LOCAL);
    free(name);
    return handle;
}

/* SqliteRuntime hands LoadLibraryW the full path, so there is no search folder to set. */
int SetDllDirectoryW(const uint16_t *path) { (void)path; return 1; }

/* No delete-at-reboot list on this system. */
int MoveFileExW(const uint16_t *from, const uint16_t *to, int flags) { (void)from; (void)to; (void)flags; return 0; }

/* No credential store on this system. */
int CredEnumerateW(const uint16_t *filter, int flags, int *count, void **credentials)
{
    (void)filter; (void)flags;
    *count = 0;
    *credentials = NULL;
    return 0;
}

int CredDeleteW(const uint16_t *target, int type, int flags) { (void)target; (void)type; (void)flags; return 0; }

void CredFree(void *buffer) { (void)buffer; }

/* Mono's own window system moves windows here. */
int ReleaseCapture(void) { return 0; }

intptr_t SendMessageW(void *window, int message, intptr_t wparam, intptr_t lparam)
{
    (void)window; (void)message; (void)wparam; (void)lparam;
    return 0;
}
