/*
 * Stand-in for the few Windows functions the launcher imports from user32.dll and kernel32.dll,
 * so that it runs under Mono on Linux. Built as libwin32.so beside the program, where the dllmap
 * in EasternGambit-Launcher.exe.config sends both names. The user32 calls do nothing and report
 * success where the caller needs it. GetFileAttributesW answers from lstat, and
 * GetFileInformationByHandle fills the link count from fstat on the descriptor Mono hands in.
 */
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

int SetProcessDPIAware(void) { return 1; }
int SetProcessDpiAwarenessContext(void *context) { return 1; }
int SetForegroundWindow(void *window) { return 1; }
int ShowWindowAsync(void *window, int command) { return 1; }
int IsIconic(void *window) { return 0; }
int ReleaseCapture(void) { return 1; }
void *SendMessage(void *window, int message, void *w, void *l) { return 0; }

/* UTF-16 to UTF-8, surrogate pairs included. */
static char *narrow(const uint16_t *wide)
{
    size_t n = 0;
    while (wide[n]) n++;
    char *out = malloc(n * 3 + 1), *p = out;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = wide[i];
        if (c >= 0xD800 && c < 0xDC00 && wide[i + 1] >= 0xDC00 && wide[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (wide[++i] - 0xDC00);
        if (c < 0x80) *p++ = c;
        else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 63); }
        else if (c < 0x10000) { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 63); *p++ = 0x80 | (c & 63); }
        else { *p++ = 0xF0 | c >> 18; *p++ = 0x80 | (c >> 12 & 63); *p++ = 0x80 | (c >> 6 & 63); *p++ = 0x80 | (c & 63); }
    }
    *p = 0;
    return out;
}

/* 0x10 directory, 0x400 reparse point (a symbolic link), 0x80 normal file; a missing path gives
 * INVALID_FILE_ATTRIBUTES with error 2 (file) or 3 (a folder on the way). */
uint32_t GetFileAttributesW(const uint16_t *path)
{
    char *name = narrow(path);
    struct stat info;
    int result = lstat(name, &info), error = errno;
    free(name);
    if (result != 0) {
        errno = error == ENOENT ? 2 : error == ENOTDIR ? 3 : error == EACCES ? 5 : error;
        return UINT32_MAX;
    }
    if (S_ISLNK(info.st_mode)) return 0x400;
    return S_ISDIR(info.st_mode) ? 0x10 : 0x80;
}

typedef struct {
    uint32_t attributes, creationLow, creationHigh, accessLow, accessHigh, writeLow, writeHigh;
    uint32_t volume, sizeHigh, sizeLow, links, indexHigh, indexLow;
} FileInfoByHandle;

int GetFileInformationByHandle(intptr_t handle, FileInfoByHandle *out)
{
    struct stat info;
    if (fstat((int)handle, &info) != 0) { errno = 6; return 0; }
    memset(out, 0, sizeof *out);
    out->attributes = S_ISDIR(info.st_mode) ? 0x10 : 0x80;
    out->volume = (uint32_t)info.st_dev;
    out->sizeHigh = (uint32_t)((uint64_t)info.st_size >> 32);
    out->sizeLow = (uint32_t)info.st_size;
    out->links = (uint32_t)info.st_nlink;
    out->indexHigh = (uint32_t)((uint64_t)info.st_ino >> 32);
    out->indexLow = (uint32_t)info.st_ino;
    return 1;
}
