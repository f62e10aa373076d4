/* Stand-in for the Win32 functions PCCheck imports from kernel32.dll (not part of the product).
 * Mono has no kernel32: stubs/run.sh builds this file into libpccwin32.so and the exe's Mono
 * config (stubs/app.config) maps kernel32.dll to it. Handles are POSIX file descriptors; failures
 * leave the Win32 error code in errno, which Mono hands to Marshal.GetLastWin32Error.
 * Mono closes only descriptors it opened itself, so a SafeFileHandle from here leaves its
 * descriptor open when disposed; CloseHandle closes it.
 * A raw disk \\.\PhysicalDriveN is the disk image $PCC_MACHINE/disks/PhysicalDriveN.img. */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

typedef uint16_t WCHAR;
typedef int32_t BOOL;

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_PATH_NOT_FOUND 3
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_NOT_SAME_DEVICE 17
#define ERROR_INVALID_PARAMETER 87
#define ERROR_ALREADY_EXISTS 183
#define GENERIC_READ 0x80000000u
#define GENERIC_WRITE 0x40000000u
#define OPEN_EXISTING 3
#define MOVEFILE_REPLACE_EXISTING 1
#define MOVEFILE_DELAY_UNTIL_REBOOT 4
#define IOCTL_DISK_GET_LENGTH_INFO 0x7405Cu

static int win_error(int e)
{
    switch (e) {
    case ENOENT: return ERROR_FILE_NOT_FOUND;
    case ENOTDIR: return ERROR_PATH_NOT_FOUND;
    case EACCES: case EPERM: case EROFS: return ERROR_ACCESS_DENIED;
    case EBADF: return ERROR_INVALID_HANDLE;
    case EEXIST: case ENOTEMPTY: return ERROR_ALREADY_EXISTS;
    case EXDEV: return ERROR_NOT_SAME_DEVICE;
    default: return ERROR_INVALID_PARAMETER;
    }
}

static BOOL fail(int code) { errno = code; return 0; }

/* UTF-16 to UTF-8 (surrogate pairs joined). */
static void to_utf8(const WCHAR *w, char *out, size_t cap)
{
    size_t n = 0;
    for (; *w && n + 4 < cap; w++) {
        uint32_t c = *w;
        if (c >= 0xD800 && c < 0xDC00 && w[1] >= 0xDC00 && w[1] < 0xE000) { c = 0x10000 + ((c - 0xD800) << 10) + (w[1] - 0xDC00); w++; }
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = (char)(0xC0 | c >> 6); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { out[n++] = (char)(0xE0 | c >> 12); out[n++] = (char)(0x80 | (c >> 6 & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else { out[n++] = (char)(0xF0 | c >> 18); out[n++] = (char)(0x80 | (c >> 12 & 0x3F)); out[n++] = (char)(0x80 | (c >> 6 & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F)); }
    }
    out[n] = 0;
}

/* A Windows path as the code passes it (here already a POSIX path, or a device name) to a POSIX
 * path. Returns 0 for a device that this machine does not have. */
static int posix_path(const WCHAR *w, char *out, size_t cap)
{
    char p[PATH_MAX];
    to_utf8(w, p, sizeof p);
    int n;
    if (sscanf(p, "\\\\.\\PhysicalDrive%d", &n) == 1) {
        const char *m = getenv("PCC_MACHINE");
        snprintf(out, cap, "%s/disks/PhysicalDrive%d.img", m ? m : ".", n);
        return 1;
    }
    if (strncmp(p, "\\\\.\\", 4) == 0 || strncmp(p, "\\\\?\\GLOBALROOT", 14) == 0) return 0;
    snprintf(out, cap, "%s", strncmp(p, "\\\\?\\", 4) == 0 ? p + 4 : p);
    for (char *c = out; *c; c++) if (*c == '\\') *c = '/';
    return 1;
}

/* OPEN_EXISTING only, the one disposition the code uses. Access 0 (query only) opens a path
 * handle, so directories open too. */
intptr_t CreateFileW(const WCHAR *name, uint32_t access, uint32_t share, void *sa, uint32_t disp, uint32_t flags, void *tmpl)
{
    char p[PATH_MAX];
    if (disp != OPEN_EXISTING) { errno = ERROR_INVALID_PARAMETER; return -1; }
    if (!posix_path(name, p, sizeof p)) { errno = ERROR_FILE_NOT_FOUND; return -1; }
    int mode = access == 0 ? O_PATH
             : (access & GENERIC_READ) && (access & GENERIC_WRITE) ? O_RDWR
             : (access & GENERIC_WRITE) ? O_WRONLY : O_RDONLY;
    int fd = open(p, mode | O_CLOEXEC);
    if (fd < 0) { errno = win_error(errno); return -1; }
    return fd;
}

BOOL CloseHandle(intptr_t h)
{
    return close((int)h) == 0 ? 1 : fail(ERROR_INVALID_HANDLE);
}

/* The file's path as the file system knows it now; the length without the NUL, or the size
 * needed (with the NUL) when buf is too small. */
uint32_t GetFinalPathNameByHandleW(intptr_t h, WCHAR *buf, uint32_t len, uint32_t flags)
{
    char link[64], p[PATH_MAX];
    snprintf(link, sizeof link, "/proc/self/fd/%d", (int)h);
    ssize_t n = readlink(link, p, sizeof p - 1);
    if (n < 0) return fail(ERROR_INVALID_HANDLE);
    p[n] = 0;
    WCHAR w[PATH_MAX];
    uint32_t k = 0;
    for (const unsigned char *s = (const unsigned char *)p; *s && k + 2 < PATH_MAX; k++) {
        uint32_t c = *s++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= more == 3 ? 0x07 : more == 2 ? 0x0F : more == 1 ? 0x1F : 0x7F;
        while (more-- && *s) c = c << 6 | (*s++ & 0x3F);
        if (c >= 0x10000) { c -= 0x10000; w[k++] = (WCHAR)(0xD800 + (c >> 10)); c = 0xDC00 + (c & 0x3FF); }
        w[k] = (WCHAR)c;
    }
    if (k >= len) return k + 1;
    memcpy(buf, w, k * sizeof(WCHAR));
    buf[k] = 0;
    return k;
}

/* A rename that, like Windows, keeps an existing target unless MOVEFILE_REPLACE_EXISTING. A
 * request for the next restart is only written down, in $PCC_MACHINE/PendingFileRenameOperations.txt
 * (from, tab, target or nothing for a delete). */
BOOL MoveFileExW(const WCHAR *from, const WCHAR *to, uint32_t flags)
{
    char f[PATH_MAX], t[PATH_MAX] = "";
    if (!posix_path(from, f, sizeof f) || (to && !posix_path(to, t, sizeof t))) return fail(ERROR_FILE_NOT_FOUND);
    if (flags & MOVEFILE_DELAY_UNTIL_REBOOT) {
        char log[PATH_MAX];
        const char *m = getenv("PCC_MACHINE");
        snprintf(log, sizeof log, "%s/PendingFileRenameOperations.txt", m ? m : ".");
        FILE *o = fopen(log, "a");
        if (!o) return fail(win_error(errno));
        fprintf(o, "%s\t%s\n", f, t);
        fclose(o);
        return 1;
    }
    if (!to) return fail(ERROR_INVALID_PARAMETER);
    int r = renameat2(AT_FDCWD, f, AT_FDCWD, t, (flags & MOVEFILE_REPLACE_EXISTING) ? 0 : RENAME_NOREPLACE);
    return r == 0 ? 1 : fail(win_error(errno));
}

/* Synchronous reads; with an OVERLAPPED the read starts at its offset. */
typedef struct { uintptr_t internal, internal_high; uint32_t offset, offset_high; void *event; } OVERLAPPED;

BOOL ReadFile(intptr_t h, void *buf, uint32_t n, uint32_t *got, OVERLAPPED *ov)
{
    ssize_t r = ov ? pread((int)h, buf, n, (off_t)((uint64_t)ov->offset_high << 32 | ov->offset)) : read((int)h, buf, n);
    if (r < 0) { if (got) *got = 0; return fail(win_error(errno)); }
    if (got) *got = (uint32_t)r;
    return 1;
}

/* IOCTL_DISK_GET_LENGTH_INFO only: the size of the disk (image). */
BOOL DeviceIoControl(intptr_t h, uint32_t code, void *in, uint32_t inlen, void *out, uint32_t outlen, uint32_t *got, void *ov)
{
    struct stat st;
    if (code != IOCTL_DISK_GET_LENGTH_INFO || outlen < 8) return fail(ERROR_INVALID_PARAMETER);
    if (fstat((int)h, &st) != 0) return fail(win_error(errno));
    int64_t len = st.st_size;
    memcpy(out, &len, 8);
    if (got) *got = 8;
    return 1;
}

/* Physical memory from /proc/meminfo: MemAvailable is what the system can give without swapping. */
typedef struct {
    uint32_t length, load;
    uint64_t total_phys, avail_phys, total_page, avail_page, total_virtual, avail_virtual, avail_ext;
} MEMORYSTATUSEX;

BOOL GlobalMemoryStatusEx(MEMORYSTATUSEX *m)
{
    FILE *f = fopen("/proc/meminfo", "r");
    if (!f) return fail(win_error(errno));
    char key[64];
    unsigned long long kb, total = 0, avail = 0;
    while (fscanf(f, "%63s %llu kB", key, &kb) == 2) {
        if (strcmp(key, "MemTotal:") == 0) total = kb;
        else if (strcmp(key, "MemAvailable:") == 0) avail = kb;
    }
    fclose(f);
    m->total_phys = total * 1024;
    m->avail_phys = avail * 1024;
    m->load = total ? (uint32_t)(100 - avail * 100 / total) : 0;
    return 1;
}
