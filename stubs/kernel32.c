/*
 * Stand-in for the two ini calls of Windows' kernel32 that FrmMain imports with
 * [DllImport("kernel32")]: GetPrivateProfileString and WritePrivateProfileString.
 * Mono has no kernel32; the build compiles this file into libkernel32.so beside
 * POSUpdate.exe, where Mono finds it. It works on the ini file as a text file.
 */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

/* The path as the program builds it, with backslashes, as a path of this machine. */
static char *local_path(const char *path)
{
    char *local = strdup(path), *c;
    for (c = local; *c; c++)
        if (*c == '\\')
            *c = '/';
    return local;
}

/* The file's lines, without their line ends; none when it cannot be read. */
static char **read_lines(const char *path, char **text, int *count)
{
    char *local = local_path(path), **lines = NULL, *line, *end;
    FILE *f = fopen(local, "rb");
    long size = 0;
    free(local);
    *count = 0;
    if (f && fseek(f, 0, SEEK_END) == 0)
        size = ftell(f);
    *text = calloc(size + 1, 1);
    if (f) {
        rewind(f);
        size = fread(*text, 1, size, f);
        fclose(f);
    }
    for (line = *text; line < *text + size; line = end + 1) {
        end = strchr(line, '\n');
        if (!end)
            end = line + strlen(line);
        *end = '\0';
        if (end > line && end[-1] == '\r')
            end[-1] = '\0';
        lines = realloc(lines, (*count + 1) * sizeof *lines);
        lines[(*count)++] = line;
    }
    return lines;
}

static const char *skip_space(const char *s)
{
    while (isspace((unsigned char)*s))
        s++;
    return s;
}

/* Whether the line names a word, as "[section]" or "key=...", matched without regard to case. */
static const char *names(const char *line, const char *open, const char *word, char close)
{
    size_t len = strlen(word);
    line = skip_space(line);
    if (*open && *line++ != *open)
        return NULL;
    line = skip_space(line);
    if (strncasecmp(line, word, len) != 0)
        return NULL;
    line = skip_space(line + len);
    return *line == close ? line + 1 : NULL;
}

static int is_section(const char *line)
{
    return *skip_space(line) == '[';
}

int GetPrivateProfileString(const char *section, const char *key, const char *def,
                            char *ret, int size, const char *path)
{
    char *text;
    int count, i, in_section = 0, len;
    char **lines = read_lines(path, &text, &count);
    const char *value = def ? def : "", *found;

    for (i = 0; i < count; i++) {
        if (is_section(lines[i]))
            in_section = names(lines[i], "[", section, ']') != NULL;
        else if (in_section && (found = names(lines[i], "", key, '='))) {
            value = skip_space(found);
            break;
        }
    }
    len = strlen(value);
    while (len > 0 && isspace((unsigned char)value[len - 1]))
        len--;
    if (len > size - 1)
        len = size > 0 ? size - 1 : 0;
    if (size > 0) {
        memcpy(ret, value, len);
        ret[len] = '\0';
    }
    free(lines);
    free(text);
    return len;
}

long WritePrivateProfileString(const char *section, const char *key, const char *value, const char *path)
{
    char *text, *local;
    int count, i, in_section = 0, at = -1, replace = -1;
    char **lines = read_lines(path, &text, &count);
    FILE *f;

    for (i = 0; i < count && replace < 0; i++) {
        if (is_section(lines[i])) {
            in_section = names(lines[i], "[", section, ']') != NULL;
            if (in_section)
                at = i;
        } else if (in_section && names(lines[i], "", key, '='))
            replace = i;
        else if (in_section && *skip_space(lines[i]))
            at = i;
    }
    local = local_path(path);
    f = fopen(local, "wb");
    free(local);
    if (f) {
        for (i = 0; i < count; i++) {
            if (i == replace)
                fprintf(f, "%s=%s\r\n", key, value);
            else
                fprintf(f, "%s\r\n", lines[i]);
            if (i == at && replace < 0)
                fprintf(f, "%s=%s\r\n", key, value);
        }
        if (at < 0)
            fprintf(f, "[%s]\r\n%s=%s\r\n", section, key, value);
        fclose(f);
    }
    free(lines);
    free(text);
    return f != NULL;
}
