/* Stand-in for the three kernel32 calls that Form1.IniFile reaches through DllImport, which
 * exist only on Windows. The build makes libkernel32.so of it beside JDTest.exe.
 * The Windows directory is this machine's setting WINDIR (else the current directory); INI
 * sections and keys match without regard to case, and backslashes in a path become '/'. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>

static char *local_path(const char *path)
{
    char *copy = strdup(path), *c;
    for (c = copy; *c; c++)
        if (*c == '\\')
            *c = '/';
    return copy;
}

/* Cuts the spaces around text and returns its start; the end is cut in place. */
static char *trim(char *text)
{
    char *end = text + strlen(text);
    while (*text == ' ' || *text == '\t')
        text++;
    while (end > text && strchr(" \t\r\n", end[-1]))
        *--end = '\0';
    return text;
}

/* For a "[name]" line, whether it names section; else -1. */
static int is_section(const char *line, const char *section)
{
    char name[1024];
    if (sscanf(line, " [%1023[^]]", name) != 1)
        return -1;
    return strcasecmp(trim(name), section) == 0;
}

/* For a "key=value" line naming key, the value; else NULL. */
static char *value_of(char *line, const char *key)
{
    char *equals = strchr(line, '=');
    if (!equals)
        return NULL;
    *equals = '\0';
    if (strcasecmp(trim(line), key) != 0) {
        *equals = '=';
        return NULL;
    }
    return trim(equals + 1);
}

unsigned int GetWindowsDirectory(char *buffer, unsigned int size)
{
    const char *dir = getenv("WINDIR");
    char cwd[4096];
    if (!dir)
        dir = getcwd(cwd, sizeof cwd) ? cwd : ".";
    snprintf(buffer, size, "%s", dir);
    return strlen(buffer);
}

int GetPrivateProfileString(const char *section, const char *key, const char *def,
                            char *buffer, int size, const char *file)
{
    char line[4096], *path = local_path(file), *found = NULL;
    int inside = 0, state;
    size_t length;
    FILE *ini = fopen(path, "r");
    free(path);
    while (ini && !found && fgets(line, sizeof line, ini)) {
        if ((state = is_section(line, section)) >= 0)
            inside = state;
        else if (inside)
            found = value_of(line, key);
    }
    if (!found)
        found = (char *)(def ? def : "");
    length = strlen(found);
    if (length > (size_t)size - 1) {
        length = size - 1;
        while (length > 0 && (found[length] & 0xC0) == 0x80)
            length--;
    }
    memcpy(buffer, found, length);
    buffer[length] = '\0';
    if (ini)
        fclose(ini);
    return length;
}

long WritePrivateProfileString(const char *section, const char *key, const char *value,
                               const char *file)
{
    char *path = local_path(file), *text = NULL, *line, *next;
    size_t size = 0;
    int inside = 0, written = 0, state;
    FILE *ini = fopen(path, "r");
    if (ini) {
        fseek(ini, 0, SEEK_END);
        size = ftell(ini);
        rewind(ini);
    }
    text = calloc(size + 1, 1);
    if (ini) {
        size = fread(text, 1, size, ini);
        fclose(ini);
    }
    ini = fopen(path, "w");
    free(path);
    if (!ini) {
        free(text);
        return 0;
    }
    for (line = text; *line; line = next) {
        char copy[4096];
        next = strchr(line, '\n');
        next = next ? next + 1 : line + strlen(line);
        snprintf(copy, sizeof copy, "%.*s", (int)(next - line), line);
        state = is_section(copy, section);
        if (state >= 0 && inside && !written) {
            fprintf(ini, "%s=%s\r\n", key, value);
            written = 1;
        }
        if (state >= 0)
            inside = state;
        else if (inside && !written && value_of(copy, key)) {
            fprintf(ini, "%s=%s\r\n", key, value);
            written = 1;
            continue;
        }
        fwrite(line, 1, next - line, ini);
    }
    if (!written && size > 0 && text[size - 1] != '\n')
        fputs("\r\n", ini);
    if (!written && !inside)
        fprintf(ini, "[%s]\r\n", section);
    if (!written)
        fprintf(ini, "%s=%s\r\n", key, value);
    free(text);
    fclose(ini);
    return 1;
}
