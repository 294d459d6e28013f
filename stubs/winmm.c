/*
 * Stand-in for Windows' winmm.dll (the Media Control Interface) on this machine. The build makes it
 * into libwinmm.dll.so, which .NET loads for "winmm.dll". It takes MCI command strings in UTF-16,
 * keeps the open aliases, checks that an opened file is there and is a WAV file, and on play prints
 * a line naming the alias, the file and the volume instead of sounding it.
 */
#include <stdint.h>
#include <stdio.h>
#include <string.h>

typedef uint16_t WCHAR;

enum
{
    MCIERR_UNRECOGNIZED_COMMAND = 261,
    MCIERR_INVALID_DEVICE_NAME = 263,
    MCIERR_OUT_OF_MEMORY = 264,
    MCIERR_MISSING_PARAMETER = 273,
    MCIERR_FILE_NOT_FOUND = 275,
    MCIERR_OUTOFRANGE = 282,
    MCIERR_DUPLICATE_ALIAS = 289,
    MCIERR_INVALID_FILE = 296
};

#define MAX_DEVICES 16
#define MAX_WORDS 16

struct device
{
    int open;
    char alias[128];
    char file[1024];
    int volume;
};

static struct device devices[MAX_DEVICES];

/* Converts UTF-16 to UTF-8, pairing surrogates. */
static void to_utf8(const WCHAR *in, char *out, size_t size)
{
    size_t n = 0;
    for (; *in && n + 4 < size; in++)
    {
        uint32_t c = *in;
        if (c >= 0xD800 && c < 0xDC00 && in[1] >= 0xDC00 && in[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++in - 0xDC00);
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = (char)(0xC0 | c >> 6); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { out[n++] = (char)(0xE0 | c >> 12); out[n++] = (char)(0x80 | (c >> 6 & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else { out[n++] = (char)(0xF0 | c >> 18); out[n++] = (char)(0x80 | (c >> 12 & 0x3F)); out[n++] = (char)(0x80 | (c >> 6 & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F)); }
    }
    out[n] = 0;
}

/* Splits a command into words in place; a word in double quotes may hold spaces. */
static int split(char *s, char **words)
{
    int n = 0;
    while (*s && n < MAX_WORDS)
    {
        while (*s == ' ') s++;
        if (!*s) break;
        if (*s == '"')
        {
            words[n++] = ++s;
            while (*s && *s != '"') s++;
        }
        else
        {
            words[n++] = s;
            while (*s && *s != ' ') s++;
        }
        if (*s) *s++ = 0;
    }
    return n;
}

static struct device *find(const char *alias)
{
    for (int i = 0; i < MAX_DEVICES; i++)
        if (devices[i].open && strcmp(devices[i].alias, alias) == 0) return &devices[i];
    return NULL;
}

static int open_device(char **w, int n)
{
    const char *alias = NULL;
    for (int i = 2; i + 1 < n; i++)
        if (strcmp(w[i], "alias") == 0) alias = w[i + 1];
    if (n < 2 || !alias) return MCIERR_MISSING_PARAMETER;
    if (find(alias)) return MCIERR_DUPLICATE_ALIAS;
    FILE *f = fopen(w[1], "rb");
    if (!f) return MCIERR_FILE_NOT_FOUND;
    char head[12];
    size_t got = fread(head, 1, sizeof head, f);
    fclose(f);
    if (got < sizeof head || memcmp(head, "RIFF", 4) != 0 || memcmp(head + 8, "WAVE", 4) != 0) return MCIERR_INVALID_FILE;
    for (int i = 0; i < MAX_DEVICES; i++)
    {
        if (devices[i].open) continue;
        devices[i].open = 1;
        snprintf(devices[i].alias, sizeof devices[i].alias, "%s", alias);
        snprintf(devices[i].file, sizeof devices[i].file, "%s", w[1]);
        devices[i].volume = 1000;
        return 0;
    }
    return MCIERR_OUT_OF_MEMORY;
}

uint32_t mciSendStringW(const WCHAR *command, WCHAR *returnString, uint32_t returnLength, void *callback)
{
    char text[2048];
    char *w[MAX_WORDS];
    (void)callback;
    if (returnString && returnLength) returnString[0] = 0;
    to_utf8(command, text, sizeof text);
    int n = split(text, w);
    if (n == 0) return MCIERR_UNRECOGNIZED_COMMAND;
    if (strcmp(w[0], "open") == 0) return open_device(w, n);
    if (strcmp(w[0], "close") != 0 && strcmp(w[0], "play") != 0 && strcmp(w[0], "setaudio") != 0)
        return MCIERR_UNRECOGNIZED_COMMAND;
    if (n < 2) return MCIERR_MISSING_PARAMETER;
    struct device *d = find(w[1]);
    if (!d) return MCIERR_INVALID_DEVICE_NAME;
    if (strcmp(w[0], "close") == 0)
    {
        d->open = 0;
    }
    else if (strcmp(w[0], "play") == 0)
    {
        printf("[winmm] play %s file=%s volume=%d\n", d->alias, d->file, d->volume);
        fflush(stdout);
    }
    else
    {
        int volume;
        if (n != 5 || strcmp(w[2], "volume") != 0 || strcmp(w[3], "to") != 0 || sscanf(w[4], "%d", &volume) != 1)
            return MCIERR_MISSING_PARAMETER;
        if (volume < 0 || volume > 1000) return MCIERR_OUTOFRANGE;
        d->volume = volume;
    }
    return 0;
}

int mciGetErrorStringW(uint32_t error, WCHAR *text, uint32_t length)
{
    const char *s;
    switch (error)
    {
    case MCIERR_UNRECOGNIZED_COMMAND: s = "Unknown MCI command."; break;
    case MCIERR_INVALID_DEVICE_NAME: s = "No device is open under that alias."; break;
    case MCIERR_OUT_OF_MEMORY: s = "No more devices can be opened."; break;
    case MCIERR_MISSING_PARAMETER: s = "The command lacks a parameter."; break;
    case MCIERR_FILE_NOT_FOUND: s = "The file was not found."; break;
    case MCIERR_OUTOFRANGE: s = "A parameter is out of range."; break;
    case MCIERR_DUPLICATE_ALIAS: s = "The alias is already in use."; break;
    case MCIERR_INVALID_FILE: s = "The file is not a WAV file that can be played."; break;
    default: return 0;
    }
    if (!text || length == 0) return 0;
    uint32_t i = 0;
    for (; s[i] && i + 1 < length; i++) text[i] = (WCHAR)s[i];
    text[i] = 0;
    return 1;
}
