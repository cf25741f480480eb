/*
 * Stand-in for kernel32's two private-profile calls, built as libkernel32.so where Windows'
 * kernel32 cannot be had. The INI work is handed on to iniparser, which folds section and key
 * names to lower case, as Windows matches them without regard to case.
 */
#include <stdio.h>
#include <string.h>
#include <unistd.h>
#include <iniparser.h>

static dictionary *load_ini(const char *path)
{
    return path && access(path, R_OK) == 0 ? iniparser_load(path) : NULL;
}

int GetPrivateProfileString(const char *section, const char *key, const char *default_value,
                            char *ret_val, int size, const char *path)
{
    if (size <= 0)
        return 0;
    dictionary *ini = load_ini(path);
    char entry[1024];
    snprintf(entry, sizeof entry, "%s:%s", section ? section : "", key ? key : "");
    const char *value = ini ? iniparser_getstring(ini, entry, NULL) : NULL;
    if (!value)
        value = default_value ? default_value : "";
    int length = (int)strlen(value);
    if (length > size - 1)
        length = size - 1;
    memcpy(ret_val, value, (size_t)length);
    ret_val[length] = '\0';
    if (ini)
        iniparser_freedict(ini);
    return length;
}

int WritePrivateProfileString(const char *section, const char *key, const char *value, const char *path)
{
    if (!section || !key || !value || !path)
        return 0;
    dictionary *ini = load_ini(path);
    if (!ini)
        ini = dictionary_new(0);
    char entry[1024];
    snprintf(entry, sizeof entry, "%s:%s", section, key);
    iniparser_set(ini, section, NULL);
    iniparser_set(ini, entry, value);
    FILE *file = fopen(path, "w");
    if (file) {
        iniparser_dump_ini(ini, file);
        fclose(file);
    }
    iniparser_freedict(ini);
    return file != NULL;
}
