/*
 * Stand-in for Windows' user32.dll and dwmapi.dll and for the UYAP window, so that the
 * program's key sender and title bar calls run under Mono on Linux. Not the real Windows API.
 *
 * - The foreground window is the one whose title is in the file $UYAP_TITLE (default
 *   /tmp/uyap-title.txt); no file or an empty one means no foreground window. Its handle is
 *   derived from the title, so a title change is a change of foreground window.
 * - SendInput appends what the keys type to $UYAP_TYPED (default /tmp/uyap-typed.txt):
 *   characters as typed, Enter as a new line, Ctrl+V as "^V". It returns how many inputs it
 *   took, 0 when the file cannot be written.
 * - DwmSetWindowAttribute succeeds.
 *
 * Built with: gcc -shared -fPIC -o libuser32.so user32.c (and the same as libdwmapi.so).
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct { int32_t dx, dy; uint32_t mouseData, dwFlags, time; uintptr_t extra; } MOUSEINPUT;
typedef struct { uint16_t wVk, wScan; uint32_t dwFlags, time; uintptr_t extra; } KEYBDINPUT;
typedef struct { uint32_t type; union { MOUSEINPUT mi; KEYBDINPUT ki; } u; } INPUT;

enum { INPUT_KEYBOARD = 1, KEYEVENTF_KEYUP = 2, KEYEVENTF_UNICODE = 4 };
enum { VK_RETURN = 0x0D, VK_SHIFT = 0x10, VK_CONTROL = 0x11 };

static int shift_down, control_down;

static const char *path(const char *name, const char *fallback)
{
    const char *p = getenv(name);
    return p && *p ? p : fallback;
}

/* Reads the title file; returns its length in bytes without the trailing new line. */
static size_t read_title(char *buf, size_t size)
{
    FILE *f = fopen(path("UYAP_TITLE", "/tmp/uyap-title.txt"), "rb");
    size_t n = 0;
    if (f) { n = fread(buf, 1, size - 1, f); fclose(f); }
    while (n > 0 && (buf[n - 1] == '\n' || buf[n - 1] == '\r')) n--;
    buf[n] = 0;
    return n;
}

void *GetForegroundWindow(void)
{
    char title[1024];
    size_t n = read_title(title, sizeof title);
    if (n == 0) return NULL;
    uintptr_t h = 5381;
    for (size_t i = 0; i < n; i++) h = h * 33 + (unsigned char)title[i];
    return (void *)(h | 1);
}

/* Copies the foreground window's title as UTF-16; returns the characters copied. */
int GetWindowTextW(void *hwnd, uint16_t *text, int count)
{
    char title[1024];
    size_t n = read_title(title, sizeof title);
    int out = 0;
    if (count <= 0) return 0;
    if (hwnd != GetForegroundWindow()) { text[0] = 0; return 0; }
    for (size_t i = 0; i < n && out < count - 1;) {
        unsigned char c = (unsigned char)title[i];
        uint32_t cp;
        int len = c < 0x80 ? 1 : c < 0xE0 ? 2 : c < 0xF0 ? 3 : 4;
        cp = len == 1 ? c : c & (0x7F >> len);
        for (int k = 1; k < len && i + k < n; k++) cp = (cp << 6) | (title[i + k] & 0x3F);
        i += len;
        if (cp >= 0x10000) {
            if (out + 2 > count - 1) break;
            cp -= 0x10000;
            text[out++] = (uint16_t)(0xD800 | (cp >> 10));
            text[out++] = (uint16_t)(0xDC00 | (cp & 0x3FF));
        } else text[out++] = (uint16_t)cp;
    }
    text[out] = 0;
    return out;
}

static void put_utf8(FILE *f, uint32_t cp)
{
    if (cp < 0x80) fputc((int)cp, f);
    else if (cp < 0x800) { fputc(0xC0 | (cp >> 6), f); fputc(0x80 | (cp & 0x3F), f); }
    else { fputc(0xE0 | (cp >> 12), f); fputc(0x80 | ((cp >> 6) & 0x3F), f); fputc(0x80 | (cp & 0x3F), f); }
}

unsigned int SendInput(unsigned int count, INPUT *inputs, int size)
{
    if (size != (int)sizeof(INPUT)) return 0;
    FILE *f = fopen(path("UYAP_TYPED", "/tmp/uyap-typed.txt"), "ab");
    if (!f) return 0;
    for (unsigned int i = 0; i < count; i++) {
        if (inputs[i].type != INPUT_KEYBOARD) continue;
        KEYBDINPUT *k = &inputs[i].u.ki;
        int up = (k->dwFlags & KEYEVENTF_KEYUP) != 0;
        if (k->dwFlags & KEYEVENTF_UNICODE) { if (!up) put_utf8(f, k->wScan); continue; }
        if (k->wVk == VK_SHIFT) { shift_down = !up; continue; }
        if (k->wVk == VK_CONTROL) { control_down = !up; continue; }
        if (up) continue;
        if (k->wVk == VK_RETURN) fputc('\n', f);
        else if (control_down) fprintf(f, "^%c", k->wVk);
        else if (k->wVk >= 'A' && k->wVk <= 'Z') fputc(shift_down ? k->wVk : k->wVk + 32, f);
        else if (k->wVk >= '0' && k->wVk <= '9') fputc(k->wVk, f);
    }
    fclose(f);
    return count;
}

int DwmSetWindowAttribute(void *hwnd, unsigned int attribute, const void *value, unsigned int size)
{
    (void)hwnd; (void)attribute; (void)value; (void)size;
    return 0; /* S_OK */
}
