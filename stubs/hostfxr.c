/* Stand-in for hostfxr.dll of the Windows .NET install: hands each call CoreHost makes on to
   this machine's real libhostfxr (REAL_HOSTFXR), with its install (DOTNET_ROOT) as dotnet_root,
   after turning CoreHost's UTF-16 strings into the UTF-8 that Linux's hostfxr takes. */
#include <dlfcn.h>
#include "utf16.h"

struct parameters_utf16 { size_t size; const uint16_t *host_path; const uint16_t *dotnet_root; };
struct parameters_utf8 { size_t size; const char *host_path; const char *dotnet_root; };

static void *real(const char *name)
{
    static void *library;
    if (!library)
        library = dlopen(REAL_HOSTFXR, RTLD_NOW);
    return dlsym(library, name);
}

int hostfxr_initialize_for_dotnet_command_line(int argc, const uint16_t **argv,
    const struct parameters_utf16 *parameters, void **host_context_handle)
{
    int (*init)(int, char **, const struct parameters_utf8 *, void **) =
        real("hostfxr_initialize_for_dotnet_command_line");
    char **args = calloc(argc + 1, sizeof *args);
    for (int i = 0; i < argc; i++)
        args[i] = utf16_to_utf8(argv[i]);
    struct parameters_utf8 real_parameters = { sizeof real_parameters,
        utf16_to_utf8(parameters->host_path), DOTNET_ROOT };
    int result = init(argc, args, &real_parameters, host_context_handle);
    for (int i = 0; i < argc; i++)
        free(args[i]);
    free(args);
    free((char *)real_parameters.host_path);
    return result;
}

int hostfxr_run_app(void *host_context_handle)
{
    int (*run)(void *) = real("hostfxr_run_app");
    return run(host_context_handle);
}

int hostfxr_close(void *host_context_handle)
{
    int (*close)(void *) = real("hostfxr_close");
    return close(host_context_handle);
}
