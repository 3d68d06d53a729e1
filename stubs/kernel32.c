/* Stand-in for Windows' kernel32: only the five functions that kep-signer imports,
   so that it runs under Mono on Linux (built into libkernel32.so). */
#include <dlfcn.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>

static unsigned int error_mode;
static char dll_directory[4096];

static void utf16_to_utf8(const uint16_t *in, char *out, size_t size)
{
    size_t n = 0;
    for (; *in && n + 4 < size; in++) {
        uint32_t c = *in;
        if (c >= 0xD800 && c < 0xDC00 && in[1] >= 0xDC00 && in[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++in - 0xDC00);
        if (c < 0x80) {
            out[n++] = (char)c;
        } else if (c < 0x800) {
            out[n++] = (char)(0xC0 | c >> 6);
            out[n++] = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            out[n++] = (char)(0xE0 | c >> 12);
            out[n++] = (char)(0x80 | ((c >> 6) & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        } else {
            out[n++] = (char)(0xF0 | c >> 18);
            out[n++] = (char)(0x80 | ((c >> 12) & 0x3F));
            out[n++] = (char)(0x80 | ((c >> 6) & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        }
    }
    out[n] = 0;
}

unsigned int SetErrorMode(unsigned int mode)
{
    unsigned int previous = error_mode;
    error_mode = mode;
    return previous;
}

int SetDllDirectoryW(const uint16_t *path)
{
    if (path)
        utf16_to_utf8(path, dll_directory, sizeof dll_directory);
    else
        dll_directory[0] = 0;
    return 1;
}

void *LoadLibraryW(const uint16_t *file)
{
    char name[4096], path[8200];
    void *lib;
    if (!file)
        return NULL;
    utf16_to_utf8(file, name, sizeof name);
    if (strchr(name, '/'))
        return dlopen(name, RTLD_NOW | RTLD_LOCAL);
    if (dll_directory[0]) {
        snprintf(path, sizeof path, "%s/%s", dll_directory, name);
        if ((lib = dlopen(path, RTLD_NOW | RTLD_LOCAL)))
            return lib;
    }
    snprintf(path, sizeof path, "./%s", name);
    return dlopen(path, RTLD_NOW | RTLD_LOCAL);
}

int FreeLibrary(void *module)
{
    return module && dlclose(module) == 0;
}

void *GetProcAddress(void *module, const char *name)
{
    return module && name ? dlsym(module, name) : NULL;
}
