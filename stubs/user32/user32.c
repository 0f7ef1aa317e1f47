/*
 * Stand-in for Windows' user32.dll under Mono on Linux.
 * Mono resolves [DllImport("user32.dll")] to libuser32.so in the exe's folder; this library
 * exports the user32 functions the program imports, with Windows' signatures.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <X11/Xlib.h>

typedef struct {
    int32_t dx;
    int32_t dy;
    uint32_t mouseData;
    uint32_t dwFlags;
    uint32_t time;
    uintptr_t dwExtraInfo;
} MOUSEINPUT;

typedef struct {
    uint16_t wVk;
    uint16_t wScan;
    uint32_t dwFlags;
    uint32_t time;
    uintptr_t dwExtraInfo;
} KEYBDINPUT;

typedef struct {
    uint32_t type; /* 0 mouse, 1 keyboard, 2 hardware */
    union {
        MOUSEINPUT mi;
        KEYBDINPUT ki;
    } u;
} INPUT;

/* Under Mono a Control.Handle is an X11 window id. FALSE (0) when there is no display. */
int SetForegroundWindow(void *hwnd)
{
    Display *d = XOpenDisplay(NULL);
    if (!d)
        return 0;
    Window w = (Window)(uintptr_t)hwnd;
    XRaiseWindow(d, w);
    XSetInputFocus(d, w, RevertToParent, CurrentTime);
    XFlush(d);
    XCloseDisplay(d);
    return 1;
}

/* Mono's controls do not take Win32 messages: 0, as Windows returns for an unhandled one. */
intptr_t SendMessageW(void *hwnd, unsigned msg, uintptr_t wParam, intptr_t lParam)
{
    (void)hwnd; (void)msg; (void)wParam; (void)lParam;
    return 0;
}

intptr_t SendMessage(void *hwnd, unsigned msg, uintptr_t wParam, intptr_t lParam)
{
    return SendMessageW(hwnd, msg, wParam, lParam);
}

/* Writes one line per input to $JALTETIX_SENDINPUT_LOG (appended), else stderr; returns n. */
unsigned SendInput(unsigned n, INPUT *inputs, int cbSize)
{
    const char *path = getenv("JALTETIX_SENDINPUT_LOG");
    FILE *f = path && *path ? fopen(path, "a") : NULL;
    FILE *out = f ? f : stderr;
    for (unsigned i = 0; i < n; i++) {
        const INPUT *in = (const INPUT *)((const char *)inputs + (size_t)i * (size_t)cbSize);
        if (in->type == 0)
            fprintf(out, "mouse dx=%d dy=%d mouseData=%d dwFlags=0x%x\n",
                    in->u.mi.dx, in->u.mi.dy, (int32_t)in->u.mi.mouseData, in->u.mi.dwFlags);
        else if (in->type == 1)
            fprintf(out, "keyboard wVk=0x%x wScan=0x%x dwFlags=0x%x\n",
                    in->u.ki.wVk, in->u.ki.wScan, in->u.ki.dwFlags);
        else
            fprintf(out, "other type=%u\n", in->type);
    }
    if (f)
        fclose(f);
    else
        fflush(stderr);
    return n;
}

/* Refuses, as Windows does without rights: nothing is blocked. */
int BlockInput(int fBlockIt)
{
    (void)fBlockIt;
    return 0;
}
