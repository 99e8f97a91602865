/* Stand-in for advapi32.dll under Mono (not the Windows library): the security calls
   LibraryAssetRepository.Native declares, done with POSIX owners and modes. A user's SID is
   S-1-22-1-uid; a process token is a descriptor on /proc/self, which CloseHandle closes. */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <limits.h>
#include <stdlib.h>
#include <sys/stat.h>
#include <unistd.h>
#include "win32.h"

/* SE_FILE_OBJECT with OWNER_SECURITY_INFORMATION: the owner SID of the file's uid, following a link
   as Windows does for a named object. The SID is the block the caller frees with LocalFree. */
uint32_t GetNamedSecurityInfoW(const WCHAR *name, int type, uint32_t information, void **owner, void **group, void **dacl, void **sacl, void **descriptor)
{
    char path[PATH_MAX];
    struct stat status;
    unsigned char *block;
    if (type != 1 || information != 1) return 87;
    if (!win32_path(name, path, sizeof path)) return 206;
    if (stat(path, &status) != 0) return win32_error(errno);
    if (!(block = malloc(16))) return 8;                                        /* ERROR_NOT_ENOUGH_MEMORY */
    win32_sid(status.st_uid, block);
    *owner = *descriptor = block;
    return 0;
}

/* DACL_SECURITY_INFORMATION with PROTECTED_DACL_SECURITY_INFORMATION: nothing is inherited, so the
   DACL names everyone with access and the mode becomes what it grants the owner. */
uint32_t SetNamedSecurityInfoW(const WCHAR *name, int type, uint32_t information, void *owner, void *group, const unsigned char *dacl, void *sacl)
{
    char path[PATH_MAX];
    struct stat status;
    mode_t mode;
    if (type != 1 || information != 0x80000004u || !dacl) return 87;
    if (!win32_path(name, path, sizeof path)) return 206;
    if (stat(path, &status) != 0) return win32_error(errno);
    if (!win32_acl_mode(dacl, status.st_uid, &mode)) return 50;                /* ERROR_NOT_SUPPORTED */
    return chmod(path, mode) == 0 ? 0 : win32_error(errno);
}

int OpenProcessToken(intptr_t process, uint32_t access, intptr_t *token)
{
    if (process != -1) return win32_fail(6);
    *token = win32_own(open("/proc/self", O_PATH | O_CLOEXEC | O_DIRECTORY));
    return *token >= 0;
}

/* TokenUser (1): a TOKEN_USER (the SID's address and attributes) followed by the SID of the
   process's effective uid. */
int GetTokenInformation(intptr_t token, int type, void *buffer, uint32_t size, uint32_t *needed)
{
    unsigned char *sid = (unsigned char *)buffer + 2 * sizeof(void *);
    struct stat status;
    *needed = 2 * sizeof(void *) + 16;
    if (type != 1 || fstat((int)token, &status) != 0) return win32_fail(87);
    if (size < *needed) return win32_fail(122);                                 /* ERROR_INSUFFICIENT_BUFFER */
    win32_sid(geteuid(), sid);
    ((void **)buffer)[0] = sid;
    ((uint32_t *)buffer)[2] = 0;
    return 1;
}
