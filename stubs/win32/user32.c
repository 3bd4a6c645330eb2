/*
 * Stand-in for the Windows user32.dll, for running the DrasaLin client under Mono on Linux.
 * Mono resolves [DllImport("user32.dll")] to libuser32.so in the assembly's folder.
 * Build: gcc -shared -fPIC -O2 -o OUT/libuser32.so stubs/win32/user32.c
 *
 * GetAsyncKeyState:          a key is down (0x8000) while its virtual-key code is listed in the file
 *                            named by the environment variable DRASALIN_KEYS_DOWN_FILE, read again
 *                            on every call; codes are decimal or 0x-hex, separated by white space.
 *                            No variable or no file: no key is down (returns 0).
 * GetWindowLong/SetWindowLong: values kept in an in-process table per (hwnd, index); Set returns
 *                            the previous value, Get returns what was set (0 if never set).
 * GetForegroundWindow/GetWindowThreadProcessId: the foreground window belongs to the process id
 *                            written as decimal text in the file named by the environment variable
 *                            DRASALIN_FOREGROUND_PID_FILE, read again on every call. No variable,
 *                            no file, or an unparsable/zero pid: there is no foreground window.
 */
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define FOREGROUND_HANDLE_BASE ((intptr_t)0x10000)

/* Reads the file named by the environment variable into text (NUL-terminated, at most size - 1
 * bytes); returns 0 when the variable is unset or empty or the file cannot be opened. */
static int read_named_file(const char *variable, char *text, size_t size)
{
    const char *path = getenv(variable);
    if (!path || !*path)
        return 0;
    FILE *file = fopen(path, "r");
    if (!file)
        return 0;
    size_t length = fread(text, 1, size - 1, file);
    fclose(file);
    text[length] = '\0';
    return 1;
}

short GetAsyncKeyState(int vKey)
{
    char text[4096];
    if (!read_named_file("DRASALIN_KEYS_DOWN_FILE", text, sizeof text))
        return 0;

    char *rest;
    for (char *token = strtok_r(text, " \t\r\n", &rest); token; token = strtok_r(NULL, " \t\r\n", &rest)) {
        char *end;
        long code = strtol(token, &end, (token[0] == '0' && (token[1] == 'x' || token[1] == 'X')) ? 16 : 10);
        if (*end == '\0' && code == vKey)
            return (short)0x8000;
    }
    return 0;
}

/* ---- GetWindowLong / SetWindowLong ---- */

struct window_long_entry {
    intptr_t hwnd;
    int index;
    int value;
};

static pthread_mutex_t window_long_lock = PTHREAD_MUTEX_INITIALIZER;
static struct window_long_entry *window_long_table;
static size_t window_long_count;
static size_t window_long_capacity;

static struct window_long_entry *find_window_long(intptr_t hwnd, int index)
{
    for (size_t i = 0; i < window_long_count; i++) {
        if (window_long_table[i].hwnd == hwnd && window_long_table[i].index == index)
            return &window_long_table[i];
    }
    return NULL;
}

int GetWindowLong(intptr_t hwnd, int index)
{
    int value = 0;
    pthread_mutex_lock(&window_long_lock);
    struct window_long_entry *entry = find_window_long(hwnd, index);
    if (entry)
        value = entry->value;
    pthread_mutex_unlock(&window_long_lock);
    errno = 0;
    return value;
}

int SetWindowLong(intptr_t hwnd, int index, int value)
{
    int previous = 0;
    pthread_mutex_lock(&window_long_lock);
    struct window_long_entry *entry = find_window_long(hwnd, index);
    if (entry) {
        previous = entry->value;
        entry->value = value;
    } else {
        if (window_long_count == window_long_capacity) {
            size_t capacity = window_long_capacity ? window_long_capacity * 2 : 16;
            struct window_long_entry *grown =
                realloc(window_long_table, capacity * sizeof *grown);
            if (!grown) {
                pthread_mutex_unlock(&window_long_lock);
                errno = 8; /* ERROR_NOT_ENOUGH_MEMORY */
                return 0;
            }
            window_long_table = grown;
            window_long_capacity = capacity;
        }
        window_long_table[window_long_count].hwnd = hwnd;
        window_long_table[window_long_count].index = index;
        window_long_table[window_long_count].value = value;
        window_long_count++;
    }
    pthread_mutex_unlock(&window_long_lock);
    errno = 0;
    return previous;
}

/* ---- GetForegroundWindow / GetWindowThreadProcessId ---- */

/* Returns the pid in the foreground file, or 0 when there is no foreground window. */
static uint32_t read_foreground_pid(void)
{
    char text[64];
    if (!read_named_file("DRASALIN_FOREGROUND_PID_FILE", text, sizeof text))
        return 0;

    char *start = text;
    while (*start == ' ' || *start == '\t' || *start == '\r' || *start == '\n')
        start++;
    if (*start < '0' || *start > '9')
        return 0;
    char *end;
    errno = 0;
    unsigned long long pid = strtoull(start, &end, 10);
    if (errno != 0 || pid == 0 || pid > 0x3FFFFFFFull)
        return 0;
    while (*end == ' ' || *end == '\t' || *end == '\r' || *end == '\n')
        end++;
    if (*end != '\0')
        return 0;
    return (uint32_t)pid;
}

intptr_t GetForegroundWindow(void)
{
    uint32_t pid = read_foreground_pid();
    if (pid == 0)
        return 0;
    return FOREGROUND_HANDLE_BASE + (intptr_t)pid * 16;
}

/* Reports the process that currently owns the foreground window (the file is read again);
 * a zero handle, or no foreground window, gives process id 0 and thread id 0. */
uint32_t GetWindowThreadProcessId(intptr_t hwnd, uint32_t *processId)
{
    uint32_t pid = hwnd == 0 ? 0 : read_foreground_pid();
    if (processId)
        *processId = pid;
    if (pid == 0)
        return 0;
    return pid + 1; /* a nonzero, pid-derived thread id */
}
