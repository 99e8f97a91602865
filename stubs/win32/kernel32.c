/* Stand-in for kernel32.dll under Mono (not the Windows library): the calls
   LibraryAssetRepository.Native declares, done over POSIX. Handles are file descriptors; a
   FILETIME counts 100 ns from 1601. Where SetLastError is declared, Mono reads the last error from
   errno, so a failing call leaves its Win32 error code there. */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <limits.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>
#include "win32.h"

/* Descriptors this library opened. CloseHandle closes only these: a descriptor Mono's FileStream
   opened stays in Mono's own table and must be closed by Mono. */
static unsigned char owned[4096];

int win32_fail(unsigned error) { errno = (int)error; return 0; }

unsigned win32_error(int error)
{
    switch (error) {
    case ENOENT: return 2;           /* ERROR_FILE_NOT_FOUND */
    case ENOTDIR: return 3;          /* ERROR_PATH_NOT_FOUND */
    case EACCES: case EPERM: return 5;
    case EEXIST: return 183;         /* ERROR_ALREADY_EXISTS */
    default: return 31;              /* ERROR_GEN_FAILURE */
    }
}

int win32_path(const WCHAR *name, char *path, size_t size)
{
    size_t n = 0;
    for (; *name; name++) {
        uint32_t c = *name;
        if (c >= 0xD800 && c < 0xDC00 && name[1] >= 0xDC00 && name[1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (*++name - 0xDC00);
        if (n + 5 > size) return 0;
        if (c < 0x80) path[n++] = (char)c;
        else {
            static const unsigned char lead[] = { 0, 0xC0, 0xE0, 0xF0 };
            int more = c < 0x800 ? 1 : c < 0x10000 ? 2 : 3;
            path[n++] = (char)(lead[more] | (c >> (6 * more)));
            while (more--) path[n++] = (char)(0x80 | ((c >> (6 * more)) & 0x3F));
        }
    }
    path[n] = 0;
    return 1;
}

int win32_own(int fd)
{
    if (fd < 0) return win32_fail(win32_error(errno)), -1;
    if (fd >= (int)sizeof owned) { close(fd); return win32_fail(4), -1; } /* ERROR_TOO_MANY_OPEN_FILES */
    owned[fd] = 1;
    return fd;
}

void win32_sid(uid_t uid, unsigned char sid[16])
{
    /* Revision 1, two parts under authority 22 ("Unix user"): 1, then the uid. */
    static const unsigned char head[12] = { 1, 2, 0, 0, 0, 0, 0, 22, 1, 0, 0, 0 };
    uint32_t id = (uint32_t)uid;
    memcpy(sid, head, sizeof head);
    memcpy(sid + 12, &id, 4);
}

/* The owner bits an ACL grants the user uid. Owner-only bits can show only allow entries for that
   user, so any other entry is refused (0). */
int win32_acl_mode(const unsigned char *acl, uid_t uid, mode_t *mode)
{
    unsigned char sid[16];
    const unsigned char *ace = acl + 8;
    uint16_t count, size;
    uint32_t mask;
    win32_sid(uid, sid);
    memcpy(&count, acl + 4, 2);
    *mode = 0;
    for (; count > 0; count--, ace += size) {
        memcpy(&size, ace + 2, 2);
        memcpy(&mask, ace + 4, 4);
        if (ace[0] != 0 || size != 8 + sizeof sid || memcmp(ace + 8, sid, sizeof sid) != 0) return 0;
        if (mask & 0x90000001u) *mode |= S_IRUSR; /* GENERIC_ALL, GENERIC_READ, FILE_READ_DATA */
        if (mask & 0x50000002u) *mode |= S_IWUSR; /* GENERIC_ALL, GENERIC_WRITE, FILE_WRITE_DATA */
        if (mask & 0x30000020u) *mode |= S_IXUSR; /* GENERIC_ALL, GENERIC_EXECUTE, FILE_EXECUTE */
    }
    return 1;
}

/* Native opens entries only for their attributes (FILE_READ_ATTRIBUTES, OPEN_EXISTING), which
   O_PATH gives for files and directories alike. FILE_FLAG_OPEN_REPARSE_POINT opens a link itself
   (O_NOFOLLOW), so its attributes show the link. POSIX has no share modes. */
intptr_t CreateFileW(const WCHAR *name, uint32_t access, uint32_t share, void *security, uint32_t creation, uint32_t flags, void *template)
{
    char path[PATH_MAX];
    if ((access & ~0x80u) != 0 || creation != 3) return win32_fail(87), -1;      /* ERROR_INVALID_PARAMETER */
    if (!win32_path(name, path, sizeof path)) return win32_fail(206), -1;      /* ERROR_FILENAME_EXCED_RANGE */
    return win32_own(open(path, O_PATH | O_CLOEXEC | (flags & 0x00200000u ? O_NOFOLLOW : 0)));
}

typedef struct { uint32_t length; void *descriptor; int inherit; } SECURITY_ATTRIBUTES;

/* The new folder's mode is what the self-relative security descriptor's DACL grants the user. */
int CreateDirectoryW(const WCHAR *name, const SECURITY_ATTRIBUTES *security)
{
    char path[PATH_MAX];
    mode_t mode = 0777;
    if (!win32_path(name, path, sizeof path)) return win32_fail(206);
    if (security && security->descriptor) {
        const unsigned char *descriptor = security->descriptor;
        uint32_t dacl;
        memcpy(&dacl, descriptor + 16, 4);
        /* SE_DACL_PRESENT and SE_SELF_RELATIVE. */
        if (!(descriptor[2] & 0x04) || !(descriptor[3] & 0x80) || !dacl || !win32_acl_mode(descriptor + dacl, geteuid(), &mode)) return win32_fail(87);
    }
    return mkdir(path, mode) == 0 ? 1 : win32_fail(win32_error(errno));
}

typedef struct { uint32_t low, high; } FILETIME;
typedef struct {
    uint32_t attributes;
    FILETIME created, accessed, written;
    uint32_t volume, size_high, size_low, links, index_high, index_low;
} FILE_INFORMATION;

static FILETIME filetime(struct timespec time)
{
    uint64_t value = (uint64_t)time.tv_sec * 10000000u + (uint64_t)time.tv_nsec / 100u + 116444736000000000u;
    FILETIME result = { (uint32_t)value, (uint32_t)(value >> 32) };
    return result;
}

/* Volume and file id are the device and inode; POSIX keeps no creation time, so the status
   change time stands for it. */
int GetFileInformationByHandle(intptr_t handle, FILE_INFORMATION *information)
{
    struct stat status;
    if (fstat((int)handle, &status) != 0) return win32_fail(6);                /* ERROR_INVALID_HANDLE */
    /* FILE_ATTRIBUTE_DIRECTORY, FILE_ATTRIBUTE_REPARSE_POINT, FILE_ATTRIBUTE_NORMAL. */
    information->attributes = S_ISDIR(status.st_mode) ? 0x10 : S_ISLNK(status.st_mode) ? 0x400 : 0x80;
    information->created = filetime(status.st_ctim);
    information->accessed = filetime(status.st_atim);
    information->written = filetime(status.st_mtim);
    information->volume = (uint32_t)status.st_dev;
    information->size_high = (uint32_t)((uint64_t)status.st_size >> 32);
    information->size_low = (uint32_t)status.st_size;
    information->links = (uint32_t)status.st_nlink;
    information->index_high = (uint32_t)((uint64_t)status.st_ino >> 32);
    information->index_low = (uint32_t)status.st_ino;
    return 1;
}

/* FILE_TYPE_DISK for files and directories, FILE_TYPE_CHAR, FILE_TYPE_PIPE, else FILE_TYPE_UNKNOWN. */
uint32_t GetFileType(intptr_t handle)
{
    struct stat status;
    if (fstat((int)handle, &status) != 0) return win32_fail(6);
    if (S_ISREG(status.st_mode) || S_ISDIR(status.st_mode)) return 1;
    if (S_ISCHR(status.st_mode)) return 2;
    return S_ISFIFO(status.st_mode) || S_ISSOCK(status.st_mode) ? 3 : 0;
}

typedef struct { uintptr_t internal, internal_high; uint32_t offset, offset_high; void *event; } OVERLAPPED;

/* On a synchronous handle an OVERLAPPED gives the offset the read starts at. */
int ReadFile(intptr_t handle, void *buffer, uint32_t count, uint32_t *done, OVERLAPPED *overlapped)
{
    ssize_t n = overlapped ? pread((int)handle, buffer, count, (off_t)((uint64_t)overlapped->offset_high << 32 | overlapped->offset)) : read((int)handle, buffer, count);
    if (n < 0) return win32_fail(win32_error(errno));
    *done = (uint32_t)n;
    return 1;
}

/* FileDispositionInfo (4) with DeleteFile set. Windows deletes the file at its last close; here
   its name, found through /proc and required to still be this file, is unlinked at once. */
int SetFileInformationByHandle(intptr_t handle, int type, const unsigned char *information, uint32_t size)
{
    char link[64], path[PATH_MAX];
    struct stat held, named;
    ssize_t n;
    if (type != 4 || size < 1 || !information[0]) return win32_fail(87);
    snprintf(link, sizeof link, "/proc/self/fd/%d", (int)handle);
    if (fstat((int)handle, &held) != 0 || (n = readlink(link, path, sizeof path - 1)) < 0) return win32_fail(6);
    path[n] = 0;
    if (lstat(path, &named) != 0 || named.st_dev != held.st_dev || named.st_ino != held.st_ino) return win32_fail(2);
    return unlink(path) == 0 ? 1 : win32_fail(win32_error(errno));
}

int CloseHandle(intptr_t handle)
{
    int fd = (int)handle;
    if (fd < 0 || fd >= (int)sizeof owned || !owned[fd]) return win32_fail(6);
    owned[fd] = 0;
    return close(fd) == 0 ? 1 : win32_fail(6);
}

/* The pseudo-handle Windows gives for the calling process. */
intptr_t GetCurrentProcess(void) { return -1; }

void *LocalFree(void *memory) { free(memory); return NULL; }
