/* Stand-in for GetPrivateProfileStringW of KERNEL32.DLL, which Linux lacks and Mono maps to its
 * own runtime. Built to stubs/bin/libkernel32.so, which stubs/run preloads (LD_PRELOAD) so that
 * Mono finds the function among the process's own symbols. Strings are UTF-16, as CharSet.Unicode
 * passes them; Debian's iniparser reads the INI file, matching section and key without regard to
 * case. */
#include <iconv.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <iniparser.h>

typedef uint16_t WCHAR;

/* Converts in_bytes bytes of in, stopping when out is full, and returns the bytes written. */
static size_t convert(const char *to, const char *from, const char *in, size_t in_bytes, char *out, size_t out_bytes)
{
    size_t out_left = out_bytes;
    iconv_t cd = iconv_open(to, from);
    iconv(cd, (char **)&in, &in_bytes, &out, &out_left);
    iconv_close(cd);
    return out_bytes - out_left;
}

static char *narrow(const WCHAR *s)
{
    size_t n = 0;
    while (s[n])
        n++;
    char *out = calloc(n * 3 + 1, 1);
    convert("UTF-8", "UTF-16LE", (const char *)s, n * 2, out, n * 3);
    return out;
}

int GetPrivateProfileStringW(const WCHAR *lpAppName, const WCHAR *lpKeyName, const WCHAR *lpDefault,
                             WCHAR *lpReturnedString, int nSize, const WCHAR *lpFileName)
{
    char *file = narrow(lpFileName), *section = narrow(lpAppName), *key = narrow(lpKeyName);
    char *p, *entry = malloc(strlen(section) + strlen(key) + 2);
    const char *value = NULL;
    int copied = 0;

    /* A "\" in the file name is a path separator; a relative name is read from the working folder. */
    for (p = file; *p; p++)
        if (*p == '\\')
            *p = '/';
    dictionary *ini = iniparser_load(file);
    if (ini) {
        strcat(strcat(strcpy(entry, section), ":"), key);
        value = iniparser_getstring(ini, entry, NULL);
    }
    if (value)
        copied = convert("UTF-16LE", "UTF-8", value, strlen(value), (char *)lpReturnedString, (nSize - 1) * 2) / 2;
    else
        while (copied < nSize - 1 && lpDefault[copied]) {
            lpReturnedString[copied] = lpDefault[copied];
            copied++;
        }
    lpReturnedString[copied] = 0;
    if (ini)
        iniparser_freedict(ini);
    free(file);
    free(section);
    free(key);
    free(entry);
    return copied;
}
