/* Stand-in (for Mono, not the Windows libraries): what kernel32.c and advapi32.c share, one library
   for both. A handle is a file descriptor, as Mono's own file handles are; a user's SID is
   S-1-22-1-uid; strings come as UTF-16, as CharSet.Unicode passes them. */
#include <stdint.h>
#include <sys/types.h>

typedef uint16_t WCHAR;

int win32_fail(unsigned error);
unsigned win32_error(int error);
int win32_path(const WCHAR *name, char *path, size_t size);
int win32_own(int fd);
void win32_sid(uid_t uid, unsigned char sid[16]);
int win32_acl_mode(const unsigned char *acl, uid_t uid, mode_t *mode);
