/* Stand-in for Windows' kernel32.dll: the two calls CoreHost makes, on dlopen and dlsym.
   Loaded with LD_PRELOAD, since Mono maps kernel32.dll to its own process. */
#include <dlfcn.h>
#include "utf16.h"

void *LoadLibraryW(const uint16_t *path)
{
    char *name = utf16_to_utf8(path);
    void *module = dlopen(name, RTLD_NOW);
    free(name);
    return module;
}

void *GetProcAddress(void *module, const char *name)
{
    return dlsym(module, name);
}
