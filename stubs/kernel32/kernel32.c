/*
 * Stand-in for the kernel32 resource functions that SoltaDor's NativeMethods declares, for
 * machines without Windows. It is not kernel32: it reads and rewrites the resource section of
 * real PE files (PE32 and PE32+) with plain file I/O.
 *
 * - LoadLibraryEx reads the whole file into memory (as LOAD_LIBRARY_AS_DATAFILE would map it);
 *   a file that is not a PE gives NULL.
 * - EnumResourceNames, EnumResourceLanguages, FindResource, SizeofResource, LoadResource and
 *   LockResource walk the resource directory (type, name, language) of that copy. Only integer
 *   ids are handled.
 * - FreeLibrary releases the copy.
 * - BeginUpdateResource, UpdateResource and EndUpdateResource rewrite an existing resource in
 *   place with its new size. New bytes must fit in the space the old resource had; resources
 *   are neither added nor moved, so an update in a language the resource does not have fails.
 *
 * Paths take '\' as '/', as Windows does. Built as libkernel32.so, which SoltaDor.dll.config
 * maps "kernel32.dll" to on systems other than Windows.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef int BOOL;
typedef int (*EnumResNamesProc)(void *module, int type, int name, void *param);
typedef int (*EnumResLangProc)(void *module, intptr_t type, intptr_t name, uint16_t lang, void *param);

typedef struct
{
    unsigned char *data;
    long size;
    uint32_t rsrc_rva;   /* RVA of the resource directory */
} PeImage;

typedef struct
{
    PeImage *image;
    char *path;
} UpdateHandle;

static uint16_t u16(const unsigned char *p) { return (uint16_t)(p[0] | p[1] << 8); }
static uint32_t u32(const unsigned char *p) { return (uint32_t)(p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24); }

static char *unix_path(const char *path)
{
    char *copy = strdup(path);
    for (char *c = copy; *c; c++)
    {
        if (*c == '\\')
        {
            *c = '/';
        }
    }
    return copy;
}

/* File offset of an RVA, or -1 when no section holds it. */
static long rva_to_offset(const PeImage *img, uint32_t rva)
{
    uint32_t pe = u32(img->data + 0x3C);
    uint16_t sections = u16(img->data + pe + 6);
    uint16_t optional_size = u16(img->data + pe + 20);
    const unsigned char *sec = img->data + pe + 24 + optional_size;
    for (int i = 0; i < sections; i++, sec += 40)
    {
        if ((long)(sec - img->data) + 40 > img->size)
        {
            break;
        }
        uint32_t va = u32(sec + 12), raw_size = u32(sec + 16), raw_ptr = u32(sec + 20);
        if (rva >= va && rva < va + raw_size)
        {
            long offset = (long)(rva - va + raw_ptr);
            return offset < img->size ? offset : -1;
        }
    }
    return -1;
}

static PeImage *read_image(const char *path)
{
    char *file_name = unix_path(path);
    FILE *f = fopen(file_name, "rb");
    free(file_name);
    if (f == NULL)
    {
        return NULL;
    }
    PeImage *img = calloc(1, sizeof(PeImage));
    fseek(f, 0, SEEK_END);
    img->size = ftell(f);
    fseek(f, 0, SEEK_SET);
    img->data = malloc(img->size > 0 ? img->size : 1);
    long got = (long)fread(img->data, 1, img->size, f);
    fclose(f);

    long pe = img->size >= 0x40 ? (long)u32(img->data + 0x3C) : 0;
    if (got != img->size || img->size < 0x40 || img->data[0] != 'M' || img->data[1] != 'Z'
        || pe + 24 > img->size || memcmp(img->data + pe, "PE\0\0", 4) != 0)
    {
        free(img->data);
        free(img);
        return NULL;
    }
    const unsigned char *opt = img->data + pe + 24;
    /* Data directory 2 (resources): at 96 in a PE32 optional header, at 112 in PE32+. */
    long dir = (u16(opt) == 0x20B ? 112 : 96) + 2 * 8;
    if (pe + 24 + dir + 8 <= img->size && u16(img->data + pe + 20) >= dir + 8)
    {
        img->rsrc_rva = u32(opt + dir);
    }
    return img;
}

static void release(PeImage *img)
{
    free(img->data);
    free(img);
}

/* The entry of the given id in a resource directory, 0 when absent. */
static uint32_t find_entry(const PeImage *img, long root, uint32_t dir, int id, int any)
{
    long at = root + dir;
    if (at + 16 > img->size)
    {
        return 0;
    }
    int count = u16(img->data + at + 12) + u16(img->data + at + 14);
    for (int i = 0; i < count && at + 24 + i * 8 <= img->size; i++)
    {
        const unsigned char *e = img->data + at + 16 + i * 8;
        if (any || (!(u32(e) & 0x80000000u) && u32(e) == (uint32_t)id))
        {
            return u32(e + 4);
        }
    }
    return 0;
}

/* Offset of the data entry (RVA, size, code page, reserved) for type/name/language, or -1. */
static long find_data_entry(const PeImage *img, int type, int name, int lang)
{
    long root = img->rsrc_rva ? rva_to_offset(img, img->rsrc_rva) : -1;
    if (root < 0)
    {
        return -1;
    }
    uint32_t types = find_entry(img, root, 0, type, 0);
    if (!(types & 0x80000000u))
    {
        return -1;
    }
    uint32_t names = find_entry(img, root, types & 0x7FFFFFFFu, name, 0);
    if (!(names & 0x80000000u))
    {
        return -1;
    }
    uint32_t langs = names & 0x7FFFFFFFu;
    uint32_t data = lang >= 0 ? find_entry(img, root, langs, lang, 0) : 0;
    if (data == 0 && lang < 0)
    {
        data = find_entry(img, root, langs, 0, 1);
    }
    if (data == 0 || (data & 0x80000000u) || root + data + 16 > img->size)
    {
        return -1;
    }
    return root + data;
}

void *LoadLibraryEx(const char *file_name, void *file, uint32_t flags)
{
    (void)file;
    (void)flags;
    return read_image(file_name);
}

BOOL FreeLibrary(void *module)
{
    release((PeImage *)module);
    return 1;
}

BOOL EnumResourceNames(void *module, int type, EnumResNamesProc callback, void *param)
{
    PeImage *img = module;
    long root = img->rsrc_rva ? rva_to_offset(img, img->rsrc_rva) : -1;
    uint32_t types = root < 0 ? 0 : find_entry(img, root, 0, type, 0);
    if (!(types & 0x80000000u))
    {
        return 0;
    }
    long at = root + (types & 0x7FFFFFFFu);
    if (at + 16 > img->size)
    {
        return 0;
    }
    int named = u16(img->data + at + 12), count = named + u16(img->data + at + 14);
    for (int i = named; i < count && at + 24 + i * 8 <= img->size; i++)
    {
        if (!callback(module, type, (int)u32(img->data + at + 16 + i * 8), param))
        {
            break;
        }
    }
    return 1;
}

BOOL EnumResourceLanguages(void *module, intptr_t type, intptr_t name, EnumResLangProc callback, void *param)
{
    PeImage *img = module;
    long root = img->rsrc_rva ? rva_to_offset(img, img->rsrc_rva) : -1;
    uint32_t types = root < 0 ? 0 : find_entry(img, root, 0, (int)type, 0);
    uint32_t names = (types & 0x80000000u) ? find_entry(img, root, types & 0x7FFFFFFFu, (int)name, 0) : 0;
    if (!(names & 0x80000000u))
    {
        return 0;
    }
    long at = root + (names & 0x7FFFFFFFu);
    if (at + 16 > img->size)
    {
        return 0;
    }
    int count = u16(img->data + at + 12) + u16(img->data + at + 14);
    for (int i = 0; i < count && at + 24 + i * 8 <= img->size; i++)
    {
        if (!callback(module, type, name, (uint16_t)u32(img->data + at + 16 + i * 8), param))
        {
            break;
        }
    }
    return 1;
}

void *FindResource(void *module, int name, int type)
{
    PeImage *img = module;
    long entry = find_data_entry(img, type, name, -1);
    return entry < 0 ? NULL : img->data + entry;
}

uint32_t SizeofResource(void *module, void *res_info)
{
    (void)module;
    return res_info == NULL ? 0 : u32((unsigned char *)res_info + 4);
}

void *LoadResource(void *module, void *res_info)
{
    PeImage *img = module;
    if (res_info == NULL)
    {
        return NULL;
    }
    uint32_t size = u32((unsigned char *)res_info + 4);
    long offset = rva_to_offset(img, u32(res_info));
    return offset < 0 || offset + size > (uint32_t)img->size ? NULL : img->data + offset;
}

void *LockResource(void *res_data)
{
    return res_data;
}

void *BeginUpdateResource(const char *file_name, BOOL delete_existing)
{
    (void)delete_existing;
    PeImage *img = read_image(file_name);
    if (img == NULL)
    {
        return NULL;
    }
    UpdateHandle *update = malloc(sizeof(UpdateHandle));
    update->image = img;
    update->path = unix_path(file_name);
    return update;
}

BOOL UpdateResource(void *handle, intptr_t type, intptr_t name, uint16_t lang, const void *data, uint32_t size)
{
    PeImage *img = ((UpdateHandle *)handle)->image;
    long entry = find_data_entry(img, (int)type, (int)name, lang);
    if (entry < 0)
    {
        return 0;
    }
    unsigned char *e = img->data + entry;
    uint32_t old_size = u32(e + 4);
    long offset = rva_to_offset(img, u32(e));
    if (offset < 0 || size > old_size || offset + old_size > img->size)
    {
        return 0;
    }
    memset(img->data + offset, 0, old_size);
    memcpy(img->data + offset, data, size);
    e[4] = (unsigned char)size;
    e[5] = (unsigned char)(size >> 8);
    e[6] = (unsigned char)(size >> 16);
    e[7] = (unsigned char)(size >> 24);
    return 1;
}

BOOL EndUpdateResource(void *handle, BOOL discard)
{
    UpdateHandle *update = handle;
    BOOL ok = 1;
    if (!discard)
    {
        FILE *f = fopen(update->path, "r+b");
        ok = f != NULL && fwrite(update->image->data, 1, update->image->size, f) == (size_t)update->image->size;
        if (f != NULL)
        {
            ok = fclose(f) == 0 && ok;
        }
    }
    release(update->image);
    free(update->path);
    free(update);
    return ok;
}
