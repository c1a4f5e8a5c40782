/*
 * Stand-in for the Windows calls that Mono lacks: user32's LoadCursorFromFile and SetClassLong,
 * gdi32's GetDeviceCaps, and HD-CpuInfo.dll's GetAmdInfo. The assemblies' config files map those
 * libraries here (dllmap).
 */
#include <X11/Xlib.h>
#include <stdio.h>
#include <string.h>

#define LOGPIXELSX 88
#define LOGPIXELSY 90
#define VERTRES 10
#define DESKTOPVERTRES 117

/* No Windows cursor here: the caller makes a Cursor of the null handle, the default cursor */
void *LoadCursorFromFile(const char *file)
{
    (void)file;
    return NULL;
}

/* Window class styles (such as no close button) don't exist under X: nothing to change */
unsigned int SetClassLong(void *hwnd, int index, unsigned int value)
{
    (void)hwnd; (void)index; (void)value;
    return 0;
}

/* The X screen's height for VERTRES and DESKTOPVERTRES (no scaling), 96 dots an inch */
int GetDeviceCaps(void *hdc, int index)
{
    Display *dpy;
    int height = 0;
    (void)hdc;
    if (index == LOGPIXELSX || index == LOGPIXELSY)
        return 96;
    if ((index != VERTRES && index != DESKTOPVERTRES) || !(dpy = XOpenDisplay(NULL)))
        return 0;
    height = DisplayHeight(dpy, DefaultScreen(dpy));
    XCloseDisplay(dpy);
    return height;
}

/* 0 when the CPU is AMD's, 1 otherwise, as CreateBrilalixRegistry reads it */
int GetAmdInfo(void)
{
    char line[256];
    int amd = 0;
    FILE *f = fopen("/proc/cpuinfo", "r");
    if (!f)
        return 1;
    while (!amd && fgets(line, sizeof line, f))
        amd = strstr(line, "AuthenticAMD") != NULL;
    fclose(f);
    return amd ? 0 : 1;
}
