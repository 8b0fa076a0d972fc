/*
 * Stand-in for kernel32.dll's SetDllDirectoryW under Mono, loaded with LD_PRELOAD. It keeps the
 * folder (UTF-16 in, ASCII paths only, backslashes turned into slashes) and wraps dlopen: a bare
 * library name that does not load otherwise is tried again in that folder, as Windows searches it.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>

static char dll_directory[4096];

int SetDllDirectoryW(const uint16_t *path)
{
    size_t i = 0;

    for (; path != NULL && path[i] != 0 && i < sizeof dll_directory - 1; i++)
        dll_directory[i] = (char)(path[i] == '\\' ? '/' : path[i]);
    dll_directory[i] = '\0';
    return 1;
}

void *dlopen(const char *file, int mode)
{
    static void *(*real_dlopen)(const char *, int);
    char path[sizeof dll_directory + 256];
    void *handle;

    if (real_dlopen == NULL)
        real_dlopen = (void *(*)(const char *, int))dlsym(RTLD_NEXT, "dlopen");
    handle = real_dlopen(file, mode);
    if (handle == NULL && file != NULL && strchr(file, '/') == NULL && dll_directory[0] != '\0') {
        snprintf(path, sizeof path, "%s/%s", dll_directory, file);
        handle = real_dlopen(path, mode);
    }
    return handle;
}
