/*
 * Stand-in, preloaded with LD_PRELOAD, for two things this machine lacks:
 * - kernel32.dll's GetPrivateProfileString and WritePrivateProfileString, which clINI imports
 *   (Mono looks the names up in what the process has loaded);
 * - the modem lines of a serial port: a pseudo-terminal answers ENOTTY to TIOCMGET, TIOCMSET,
 *   TIOCMBIS and TIOCMBIC, which Mono's SerialPort sends on open. Those four succeed here with
 *   no lines set; every other ioctl goes to the real one unchanged.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <ctype.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    int ret = real_ioctl(fd, request, arg);
    if (ret == -1 && errno == ENOTTY &&
        (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        return 0;
    }
    return ret;
}

/* The whole file as a string, or an empty string when it cannot be read. */
static char *read_all(const char *path)
{
    FILE *f = fopen(path, "rb");
    size_t len = 0, cap = 1024, n;
    char *text = malloc(cap);
    while (f && (n = fread(text + len, 1, cap - len - 1, f)) > 0) {
        len += n;
        if (cap - len < 2)
            text = realloc(text, cap *= 2);
    }
    if (f)
        fclose(f);
    text[len] = 0;
    return text;
}

static const char *skip_space(const char *s)
{
    while (*s == ' ' || *s == '\t')
        s++;
    return s;
}

/* -1 when the line is no section header, else 1 when it names the section and 0 when not. */
static int section_line(const char *line, const char *section)
{
    line = skip_space(line);
    if (*line != '[')
        return -1;
    const char *end = strchr(line, ']');
    const char *eol = strchr(line, '\n');
    if (!end || (eol && end > eol))
        return -1;
    size_t len = end - line - 1;
    return len == strlen(section) && strncasecmp(line + 1, section, len) == 0;
}

/* The value of the line when its key is the one asked for, else NULL. */
static const char *key_value(const char *line, const char *key)
{
    line = skip_space(line);
    size_t len = strlen(key);
    if (strncasecmp(line, key, len) != 0)
        return NULL;
    line = skip_space(line + len);
    return *line == '=' ? skip_space(line + 1) : NULL;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def,
                            char *buffer, int size, const char *path)
{
    char *text = read_all(path);
    const char *value = def ? def : "", *found = NULL;
    int in = 0;
    for (const char *line = text; *line && !found;) {
        size_t n = strcspn(line, "\n");
        int sec = section_line(line, section);
        if (sec >= 0)
            in = sec;
        else if (in)
            found = key_value(line, key);
        line += n + (line[n] != 0);
    }
    if (found)
        value = found;
    size_t len = strcspn(value, "\r\n");
    while (found && len > 0 && isspace((unsigned char)value[len - 1]))
        len--;
    if (size <= 0) {
        free(text);
        return 0;
    }
    if (len > (size_t)size - 1)
        len = size - 1;
    memcpy(buffer, value, len);
    buffer[len] = 0;
    free(text);
    return (int)len;
}

int WritePrivateProfileString(const char *section, const char *key, const char *value,
                              const char *path)
{
    char *text = read_all(path);
    FILE *out = fopen(path, "w");
    int in = 0, done = 0;
    if (!out) {
        free(text);
        return 0;
    }
    for (const char *line = text; *line;) {
        size_t len = strcspn(line, "\n");
        int sec = section_line(line, section);
        if (sec >= 0) {
            if (in && !done) {
                fprintf(out, "%s=%s\n", key, value);
                done = 1;
            }
            in = sec;
        }
        if (sec < 0 && in && !done && key_value(line, key)) {
            fprintf(out, "%s=%s\n", key, value);
            done = 1;
        } else {
            fwrite(line, 1, len, out);
            fputc('\n', out);
        }
        line += len + (line[len] != 0);
    }
    if (!done) {
        if (!in)
            fprintf(out, "[%s]\n", section);
        fprintf(out, "%s=%s\n", key, value);
    }
    fclose(out);
    free(text);
    return 1;
}
