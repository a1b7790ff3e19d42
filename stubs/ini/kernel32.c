/*
 * Stand-in for the two Windows INI calls that Common's IniFile makes in KERNEL32.DLL, which
 * Linux lacks: GetPrivateProfileStringW and WritePrivateProfileStringW. Mono maps KERNEL32.DLL
 * to this library for Common (Common.dll.config). Strings are UTF-16, as CharSet.Unicode passes
 * them; the file is kept as UTF-8 text with [section] headers and key=value lines.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <ctype.h>

typedef uint16_t wchar16;

#define MAX_LINES 4096
#define MAX_TEXT 4096

static char *to_utf8(const wchar16 *s)
{
    size_t n = 0, i = 0;
    char *out;
    if (!s) return NULL;
    while (s[n]) n++;
    out = malloc(n * 3 + 1);
    for (size_t k = 0; k < n; k++) {
        wchar16 c = s[k];
        if (c < 0x80) out[i++] = (char)c;
        else if (c < 0x800) { out[i++] = (char)(0xC0 | (c >> 6)); out[i++] = (char)(0x80 | (c & 0x3F)); }
        else { out[i++] = (char)(0xE0 | (c >> 12)); out[i++] = (char)(0x80 | ((c >> 6) & 0x3F)); out[i++] = (char)(0x80 | (c & 0x3F)); }
    }
    out[i] = 0;
    return out;
}

/* Decodes UTF-8 text into at most max units; returns how many were written. */
static size_t from_utf8(const char *s, wchar16 *out, size_t max)
{
    size_t i = 0;
    const unsigned char *p = (const unsigned char *)s;
    while (*p && i < max) {
        if (*p < 0x80) out[i++] = *p++;
        else if ((*p & 0xE0) == 0xC0 && p[1]) { out[i++] = (wchar16)(((p[0] & 0x1F) << 6) | (p[1] & 0x3F)); p += 2; }
        else if (p[1] && p[2]) { out[i++] = (wchar16)(((p[0] & 0x0F) << 12) | ((p[1] & 0x3F) << 6) | (p[2] & 0x3F)); p += 3; }
        else p++;
    }
    return i;
}

static char *trim(char *s)
{
    char *end;
    while (isspace((unsigned char)*s)) s++;
    end = s + strlen(s);
    while (end > s && isspace((unsigned char)end[-1])) *--end = 0;
    return s;
}

/* Reads the file into lines with their line ends removed; returns the count, 0 when missing. */
static int read_lines(const char *path, char **lines)
{
    char buffer[MAX_TEXT];
    int count = 0;
    FILE *file = fopen(path, "r");
    if (!file) return 0;
    while (count < MAX_LINES && fgets(buffer, sizeof buffer, file)) {
        buffer[strcspn(buffer, "\r\n")] = 0;
        lines[count++] = strdup(buffer);
    }
    fclose(file);
    return count;
}

/* The section name of a "[name]" line, in place, or NULL for any other line. */
static char *section_of(char *line)
{
    char *s = trim(line), *end;
    if (*s != '[' || !(end = strchr(s, ']'))) return NULL;
    *end = 0;
    return trim(s + 1);
}

/* Splits a "key=value" line in place; returns the key or NULL. */
static char *key_of(char *line, char **value)
{
    char *eq = strchr(line, '=');
    if (!eq || *trim(line) == ';') return NULL;
    *eq = 0;
    *value = trim(eq + 1);
    return trim(line);
}

/* Copies a NUL-separated list ending in a second NUL, cut to fit as Windows does. */
static int copy_list(char **items, int count, wchar16 *out, int size)
{
    int used = 0;
    if (size < 2) { if (size == 1) out[0] = 0; return 0; }
    for (int k = 0; k < count; k++) {
        wchar16 text[MAX_TEXT];
        size_t n = from_utf8(items[k], text, MAX_TEXT);
        if (used + (int)n + 2 > size) {
            n = size - 2 - used;
            memcpy(out + used, text, n * sizeof(wchar16));
            out[size - 2] = 0;
            out[size - 1] = 0;
            return size - 2;
        }
        memcpy(out + used, text, n * sizeof(wchar16));
        used += (int)n;
        out[used++] = 0;
    }
    out[used] = 0;
    return used;
}

int GetPrivateProfileStringW(const wchar16 *app, const wchar16 *key, const wchar16 *def,
                             wchar16 *out, int size, const wchar16 *file)
{
    char *lines[MAX_LINES], *items[MAX_LINES], *value = NULL;
    char *app8 = to_utf8(app), *key8 = to_utf8(key), *file8 = to_utf8(file);
    int count = read_lines(file8, lines), found = 0, result;
    int in_section = 0;

    for (int k = 0; k < count; k++) {
        char *name = section_of(lines[k]), *v, *name_key;
        if (name) {
            in_section = app8 && strcasecmp(name, app8) == 0;
            if (!app8) items[found++] = name;
            continue;
        }
        if (!app8 || !in_section || !(name_key = key_of(lines[k], &v))) continue;
        if (!key8) items[found++] = name_key;
        else if (strcasecmp(name_key, key8) == 0) value = v;
    }

    if (!app8 || !key8) {
        result = copy_list(items, found, out, size);
    } else {
        char *def8 = def ? to_utf8(def) : strdup("");
        const char *text = value ? value : def8;
        wchar16 decoded[MAX_TEXT];
        size_t n = from_utf8(text, decoded, MAX_TEXT);
        if (size <= 0) result = 0;
        else {
            if ((int)n > size - 1) n = size - 1;
            memcpy(out, decoded, n * sizeof(wchar16));
            out[n] = 0;
            result = (int)n;
        }
        free(def8);
    }

    for (int k = 0; k < count; k++) free(lines[k]);
    free(app8); free(key8); free(file8);
    return result;
}

/* True when the line is a "[name]" header; line itself is left as it is. */
static int is_section(const char *line)
{
    char copy[MAX_TEXT];
    strcpy(copy, line);
    return section_of(copy) != NULL;
}

/* True when the line holds only white space. */
static int is_blank(const char *line)
{
    char copy[MAX_TEXT];
    strcpy(copy, line);
    return *trim(copy) == 0;
}

int WritePrivateProfileStringW(const wchar16 *app, const wchar16 *key, const wchar16 *string,
                               const wchar16 *file)
{
    char *lines[MAX_LINES + 2], *app8, *key8, *string8, *file8, line[MAX_TEXT * 2];
    int count, section_line = -1, key_line = -1, at;
    FILE *out;

    if (!app || !key || !string || !file) return 0;
    app8 = to_utf8(app); key8 = to_utf8(key); string8 = to_utf8(string); file8 = to_utf8(file);
    count = read_lines(file8, lines);

    for (int k = 0; k < count; k++) {
        char copy[MAX_TEXT], *name, *v;
        strcpy(copy, lines[k]);
        if ((name = section_of(copy))) {
            if (section_line >= 0) break;
            if (strcasecmp(name, app8) == 0) section_line = k;
        } else if (section_line >= 0 && (name = key_of(copy, &v)) && strcasecmp(name, key8) == 0) {
            key_line = k;
        }
    }

    snprintf(line, sizeof line, "%s=%s", key8, string8);
    if (key_line >= 0) {
        free(lines[key_line]);
        lines[key_line] = strdup(line);
    } else if (section_line >= 0) {
        /* The key goes at the end of its section, before any blank lines that close it. */
        for (at = section_line + 1; at < count && !is_section(lines[at]); at++);
        while (at > section_line + 1 && is_blank(lines[at - 1])) at--;
        memmove(lines + at + 1, lines + at, (count - at) * sizeof(char *));
        lines[at] = strdup(line);
        count++;
    } else {
        char header[MAX_TEXT];
        snprintf(header, sizeof header, "[%s]", app8);
        lines[count++] = strdup(header);
        lines[count++] = strdup(line);
    }

    out = fopen(file8, "w");
    if (out) {
        for (int k = 0; k < count; k++) fprintf(out, "%s\n", lines[k]);
        fclose(out);
    }
    for (int k = 0; k < count; k++) free(lines[k]);
    free(app8); free(key8); free(string8); free(file8);
    return out != NULL;
}
