/* A stand-in for Windows' user32.dll on Linux, with just the functions Astrid.Tray imports. */
#include <stdint.h>
#include <time.h>
#include <X11/extensions/scrnsaver.h>

typedef struct { uint32_t cbSize, dwTime; } LASTINPUTINFO;

/* The last input as the X server saw it, on Environment.TickCount's clock under Mono (CLOCK_MONOTONIC ms). */
int GetLastInputInfo(LASTINPUTINFO *info)
{
    static Display *display;
    static XScreenSaverInfo *saver;
    struct timespec now;
    if (!display && !(display = XOpenDisplay(NULL)))
        return 0;
    if (!saver)
        saver = XScreenSaverAllocInfo();
    if (!XScreenSaverQueryInfo(display, DefaultRootWindow(display), saver))
        return 0;
    clock_gettime(CLOCK_MONOTONIC, &now);
    info->dwTime = (uint32_t)(now.tv_sec * 1000 + now.tv_nsec / 1000000 - saver->idle);
    return 1;
}

int DestroyIcon(void *icon) { return 1; }

/* This host has no global hotkeys for a program to take. */
int RegisterHotKey(void *hwnd, int id, unsigned modifiers, unsigned vk) { return 0; }

int UnregisterHotKey(void *hwnd, int id) { return 1; }
