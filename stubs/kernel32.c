/* Stand-in for kernel32's GetPrivateProfileString on Linux, built as libkernel32.so.
   The ini file is parsed by libinih (Debian's libinih-dev); names are compared without
   regard to case, as on Windows. */
#include <ini.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

struct lookup { const char *section, *key; char *value; };

static int on_entry(void *user, const char *section, const char *name, const char *value)
{
    struct lookup *l = user;
    if (!l->value && strcasecmp(section, l->section) == 0 && strcasecmp(name, l->key) == 0)
        l->value = strdup(value);
    return 1;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def,
                            char *buffer, int size, const char *path)
{
    struct lookup l = { section, key, NULL };
    ini_parse(path, on_entry, &l);
    const char *found = l.value ? l.value : def;
    int n = strlen(found);
    if (n > size - 1)
        n = size - 1;
    memcpy(buffer, found, n);
    buffer[n] = '\0';
    free(l.value);
    return n;
}
