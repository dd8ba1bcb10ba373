/*
 * Stand-in for the few Windows API calls the library makes, for Mono on Linux. The dllmap configs
 * beside Velsara.dll and VelsaraPdfWriter.dll map kernel32.dll and advapi32.dll to this library.
 *
 * GetShortPathName: this file system keeps no 8.3 names, so the short path of an existing path is
 *   the path itself; a missing path fails (returns 0) as on Windows. Mono passes CharSet.Auto
 *   strings as UTF-8.
 * RegOpenKeyExW / RegQueryValueExW / RegCloseKey: read Mono's registry files. HKEY_LOCAL_MACHINE
 *   is the folder LocalMachine under MONO_REGISTRY_PATH (else /etc/mono/registry),
 *   HKEY_CURRENT_USER is ~/.mono/registry/CurrentUser; a key is a folder of lower-cased names,
 *   its string values are in its values.xml. An open key is its folder's path, which
 *   RegCloseKey frees.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <wctype.h>

#define ERROR_SUCCESS 0
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_MORE_DATA 234
#define REG_SZ 1
#define REG_EXPAND_SZ 2

unsigned int GetShortPathName(const char *longPath, char *shortPath, unsigned int bufferLength)
{
    struct stat st;
    size_t length = strlen(longPath);
    if (stat(longPath, &st) != 0)
        return 0;
    if (length + 1 > bufferLength)
        return (unsigned int)(length + 1);
    memcpy(shortPath, longPath, length + 1);
    return (unsigned int)length;
}

/* UTF-16 to UTF-8, lower-cased when asked; the caller frees the result. */
static char *to_utf8(const uint16_t *text, int lower)
{
    size_t count = 0, used = 0;
    while (text[count])
        count++;
    char *out = malloc(count * 3 + 1);
    for (size_t i = 0; i < count; i++) {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < count)
            c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        if (lower)
            c = (uint32_t)towlower((wint_t)c);
        if (c == '\\' && lower)
            c = '/';
        if (c < 0x80) {
            out[used++] = (char)c;
        } else if (c < 0x800) {
            out[used++] = (char)(0xC0 | (c >> 6));
            out[used++] = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            out[used++] = (char)(0xE0 | (c >> 12));
            out[used++] = (char)(0x80 | ((c >> 6) & 0x3F));
            out[used++] = (char)(0x80 | (c & 0x3F));
        } else {
            out[used++] = (char)(0xF0 | (c >> 18));
            out[used++] = (char)(0x80 | ((c >> 12) & 0x3F));
            out[used++] = (char)(0x80 | ((c >> 6) & 0x3F));
            out[used++] = (char)(0x80 | (c & 0x3F));
        }
    }
    out[used] = 0;
    return out;
}

/* Replaces XML's entities in place. */
static void xml_unescape(char *text)
{
    static const char *entities[][2] = {
        { "&lt;", "<" }, { "&gt;", ">" }, { "&quot;", "\"" }, { "&apos;", "'" }, { "&amp;", "&" }
    };
    char *out = text;
    while (*text) {
        size_t e = 0;
        while (e < 5 && strncmp(text, entities[e][0], strlen(entities[e][0])) != 0)
            e++;
        if (e < 5) {
            *out++ = entities[e][1][0];
            text += strlen(entities[e][0]);
        } else {
            *out++ = *text++;
        }
    }
    *out = 0;
}

int RegOpenKeyExW(uintptr_t key, const uint16_t *subKey, uint32_t options, int32_t sam, uintptr_t *result)
{
    char root[4096];
    const char *store;
    struct stat st;
    if (key == 0x80000002u) {
        store = getenv("MONO_REGISTRY_PATH");
        snprintf(root, sizeof root, "%s/LocalMachine", store && *store ? store : "/etc/mono/registry");
    } else if (key == 0x80000001u) {
        store = getenv("HOME");
        snprintf(root, sizeof root, "%s/.mono/registry/CurrentUser", store ? store : "");
    } else {
        snprintf(root, sizeof root, "%s", (const char *)key);
    }
    char *sub = to_utf8(subKey, 1);
    char *path = malloc(strlen(root) + strlen(sub) + 2);
    sprintf(path, "%s/%s", root, sub);
    free(sub);
    if (stat(path, &st) != 0 || !S_ISDIR(st.st_mode)) {
        free(path);
        return ERROR_FILE_NOT_FOUND;
    }
    *result = (uintptr_t)path;
    return ERROR_SUCCESS;
}

int RegQueryValueExW(uintptr_t key, const uint16_t *valueName, int32_t reserved, uint32_t *type,
    uint16_t *data, int32_t *dataLength)
{
    char file[4096];
    snprintf(file, sizeof file, "%s/values.xml", (const char *)key);
    FILE *f = fopen(file, "rb");
    if (!f)
        return ERROR_FILE_NOT_FOUND;
    fseek(f, 0, SEEK_END);
    long size = ftell(f);
    fseek(f, 0, SEEK_SET);
    char *xml = malloc(size + 1);
    xml[fread(xml, 1, size, f)] = 0;
    fclose(f);

    char *wanted = to_utf8(valueName, 0);
    int status = ERROR_FILE_NOT_FOUND;
    for (char *value = strstr(xml, "<value "); value; value = strstr(value + 1, "<value ")) {
        char *name = strstr(value, "name=\"");
        char *end = strstr(value, "</value>");
        if (!name || !end)
            break;
        name += 6;
        char *nameEnd = strchr(name, '"');
        char *text = strchr(nameEnd, '>');
        *nameEnd = 0;
        xml_unescape(name);
        int found = strcmp(name, wanted) == 0;
        int isString = strstr(nameEnd + 1, "type=\"string\"") != NULL && strstr(nameEnd + 1, "type=\"string\"") < text;
        int isExpand = strstr(nameEnd + 1, "type=\"expand\"") != NULL && strstr(nameEnd + 1, "type=\"expand\"") < text;
        if (!found || !(isString || isExpand)) {
            value = end;
            continue;
        }
        *end = 0;
        xml_unescape(text + 1);
        /* UTF-8 to UTF-16 */
        const unsigned char *s = (const unsigned char *)text + 1;
        int32_t units = 0, capacity = *dataLength / 2;
        uint16_t converted[8192];
        while (*s && units < 8190) {
            uint32_t c = *s++;
            int extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
            c &= extra ? (0x3F >> extra) : 0x7F;
            while (extra-- > 0 && *s)
                c = (c << 6) | (*s++ & 0x3F);
            if (c >= 0x10000) {
                converted[units++] = (uint16_t)(0xD800 + ((c - 0x10000) >> 10));
                converted[units++] = (uint16_t)(0xDC00 + ((c - 0x10000) & 0x3FF));
            } else {
                converted[units++] = (uint16_t)c;
            }
        }
        converted[units++] = 0;
        *type = isString ? REG_SZ : REG_EXPAND_SZ;
        if (units > capacity || !data) {
            status = ERROR_MORE_DATA;
        } else {
            memcpy(data, converted, units * 2);
            status = ERROR_SUCCESS;
        }
        *dataLength = units * 2;
        break;
    }
    free(wanted);
    free(xml);
    return status;
}

/* Frees the key that RegOpenKeyExW handed out. */
int RegCloseKey(uintptr_t key)
{
    free((void *)key);
    return ERROR_SUCCESS;
}
