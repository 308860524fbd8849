/* Stand-in for the one kernel32.dll call the program makes on Windows, MoveFileEx (Store.Save,
 * StudentProfiles.Write). Mono maps kernel32.dll here through the dllmap in App.config. The UTF-16
 * names are converted to UTF-8 and moved with rename(2), which replaces the target in one step.
 * Returns 1 on success, 0 with errno set otherwise (read back by Marshal.GetLastWin32Error). */
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <uchar.h>

static char *utf8(const char16_t *s)
{
    size_t n = 0;
    while (s[n]) n++;
    char *out = malloc(n * 3 + 1), *p = out;
    if (!out) return NULL;
    for (size_t i = 0; i < n; i++) {
        unsigned long c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *p++ = c;
        else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
        else { *p++ = 0xF0 | c >> 18; *p++ = 0x80 | (c >> 12 & 0x3F); *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
    }
    *p = 0;
    return out;
}

int MoveFileEx(const char16_t *existing, const char16_t *destination, int flags)
{
    (void)flags;
    char *from = utf8(existing), *to = utf8(destination);
    int ok = from && to && rename(from, to) == 0;
    int saved = from && to ? errno : ENOMEM;
    free(from);
    free(to);
    if (!ok) errno = saved;
    return ok;
}
