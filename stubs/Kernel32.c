/*
 * Stand-in for Windows' Kernel32.dll off Windows: only the three console functions that IOUtil
 * calls through DllImport (GetStdHandle, GetConsoleScreenBufferInfo, SetConsoleTextAttribute).
 * Console attributes become ANSI colour sequences on a terminal; a stream that is not a terminal
 * is left as plain text, as Windows does for a redirected handle.
 */
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>

typedef struct { short X; short Y; } COORD;
typedef struct { short Left; short Top; short Right; short Bottom; } SMALL_RECT;
typedef struct {
    COORD dwSize;
    COORD dwCursorPosition;
    unsigned short wAttributes;
    SMALL_RECT srWindow;
    COORD dwMaximumWindowSize;
} CONSOLE_SCREEN_BUFFER_INFO;

/* The attributes in force on standard input, output and error; 0x07 is the console's default. */
static unsigned short attributes[3] = { 0x07, 0x07, 0x07 };

/* Handles are the file descriptor plus one, so that none is zero. */
static int descriptor(void *handle)
{
    intptr_t fd = (intptr_t)handle - 1;
    return (fd >= 0 && fd <= 2 && isatty((int)fd)) ? (int)fd : -1;
}

/* Windows orders the colour bits blue, green, red; ANSI orders them red, green, blue. */
static int ansi_colour(unsigned short bits)
{
    return ((bits & 0x1) << 2) | (bits & 0x2) | ((bits & 0x4) >> 2);
}

void *GetStdHandle(int nStdHandle)
{
    return (nStdHandle >= -12 && nStdHandle <= -10) ? (void *)(intptr_t)(-10 - nStdHandle + 1) : NULL;
}

int GetConsoleScreenBufferInfo(void *hConsoleOutput, CONSOLE_SCREEN_BUFFER_INFO *info)
{
    int fd = descriptor(hConsoleOutput);
    if (fd < 0)
        return 0;
    memset(info, 0, sizeof *info);
    info->wAttributes = attributes[fd];
    return 1;
}

int SetConsoleTextAttribute(void *hConsoleOutput, unsigned short wAttributes)
{
    char sequence[32];
    int fd = descriptor(hConsoleOutput);
    if (fd < 0)
        return 0;
    if (wAttributes == 0x07) {
        strcpy(sequence, "\033[0m");
    } else {
        int length = snprintf(sequence, sizeof sequence, "\033[0;%d",
                              ((wAttributes & 0x08) ? 90 : 30) + ansi_colour(wAttributes & 0x07));
        if (wAttributes & 0xF0)
            length += snprintf(sequence + length, sizeof sequence - length, ";%d",
                               ((wAttributes & 0x80) ? 100 : 40) + ansi_colour((wAttributes >> 4) & 0x07));
        snprintf(sequence + length, sizeof sequence - length, "m");
    }
    if (write(fd, sequence, strlen(sequence)) < 0)
        return 0;
    attributes[fd] = wAttributes;
    return 1;
}
