/* Stand-in for part of Windows: shell32.dll's SHGetKnownFolderPath, which Mono lacks.
   Built into libshell32.so beside DownloadSorter.exe, where Mono finds it for
   DllImport("shell32.dll"). It knows FOLDERID_Downloads alone: $HOME/Downloads. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

static const unsigned char DOWNLOADS[16] = { /* 374DE290-123F-4565-9164-39C4925E467B */
    0x90, 0xE2, 0x4D, 0x37, 0x3F, 0x12, 0x65, 0x45,
    0x91, 0x64, 0x39, 0xC4, 0x92, 0x5E, 0x46, 0x7B };

int SHGetKnownFolderPath(const unsigned char *id, unsigned int flags, void *token, uint16_t **path)
{
    const char *home = getenv("HOME");
    const unsigned char *s;
    char *utf8;
    uint16_t *out, *o;
    (void)flags; (void)token;
    *path = NULL;
    if (memcmp(id, DOWNLOADS, 16) != 0 || home == NULL) return (int)0x80070057; /* E_INVALIDARG */
    utf8 = malloc(strlen(home) + sizeof "/Downloads");
    strcpy(utf8, home);
    strcat(utf8, "/Downloads");
    o = out = malloc(2 * (strlen(utf8) + 1));
    for (s = (const unsigned char *)utf8; *s; ) {   /* UTF-8 to UTF-16 */
        uint32_t c = *s++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        while (more-- && (*s & 0xC0) == 0x80) c = (c << 6) | (*s++ & 0x3F);
        if (c >= 0x10000) { c -= 0x10000; *o++ = (uint16_t)(0xD800 | (c >> 10)); c = 0xDC00 | (c & 0x3FF); }
        *o++ = (uint16_t)c;
    }
    *o = 0;
    free(utf8);
    *path = out; /* Marshal.FreeCoTaskMem frees it with free() under Mono */
    return 0;
}
