/* Stand-in for kernel32.dll's SetDllDirectory (Windows only; Linux has none). Built as "kernel32.dll" and found
 * through LD_LIBRARY_PATH. It does what HikvisionSdkHost relies on: the HCNetSDK.dll in the given folder becomes
 * the one that loads (the stand-in SDK's soname is HCNetSDK.dll, so the runtime's later load of that name finds
 * the copy loaded here). Returns 0 (FALSE) when that library can't be loaded from the folder. */
#include <dlfcn.h>
#include <iconv.h>
#include <limits.h>
#include <stdio.h>
#include <string.h>
#include <uchar.h>

int SetDllDirectory(const char16_t *path)
{
    if (path == NULL) return 0;
    size_t units = 0;
    while (path[units]) units++;
    char dir[PATH_MAX], lib[PATH_MAX + 16];
    char *in = (char *)path, *out = dir;
    size_t inLeft = units * 2, outLeft = sizeof dir - 1;
    iconv_t cd = iconv_open("UTF-8", "UTF-16LE");
    if (cd == (iconv_t)-1) return 0;
    size_t done = iconv(cd, &in, &inLeft, &out, &outLeft);
    iconv_close(cd);
    if (done == (size_t)-1) return 0;
    *out = '\0';
    snprintf(lib, sizeof lib, "%s/HCNetSDK.dll", dir);
    return dlopen(lib, RTLD_NOW | RTLD_GLOBAL) != NULL;
}
