/* Stand-in for Windows' user32.dll, for running the launcher under Mono on Linux: the six calls that
   src/Project.cs declares, over Xlib. A window handle is the X window id; the top-level windows are
   the root window's children. Built as libuser32.so, which Mono loads for "user32.dll". */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>

typedef int (*EnumWindowsProc)(intptr_t hWnd, intptr_t lParam);

static Display *dpy;

/* A window can vanish between two calls: its errors must not end the launcher. */
static int IgnoreErrors(Display *d, XErrorEvent *e) { (void)d; (void)e; return 0; }

static Display *Connect(void)
{
    if (!dpy && (dpy = XOpenDisplay(NULL)) != NULL) XSetErrorHandler(IgnoreErrors);
    return dpy;
}

int EnumWindows(EnumWindowsProc callback, intptr_t lParam)
{
    Window root, parent, *children = NULL;
    unsigned int count = 0, i;
    if (!Connect() || !XQueryTree(dpy, DefaultRootWindow(dpy), &root, &parent, &children, &count)) return 0;
    for (i = 0; i < count; i++)
        if (!callback((intptr_t)children[i], lParam)) break;
    if (children) XFree(children);
    return 1;
}

int IsWindowVisible(intptr_t hWnd)
{
    XWindowAttributes a;
    return Connect() && XGetWindowAttributes(dpy, (Window)hWnd, &a) && a.map_state == IsViewable;
}

int IsIconic(intptr_t hWnd)
{
    Atom type;
    int format, iconic = 0;
    unsigned long n, after;
    unsigned char *data = NULL;
    if (!Connect()) return 0;
    Atom wmState = XInternAtom(dpy, "WM_STATE", False);
    if (XGetWindowProperty(dpy, (Window)hWnd, wmState, 0, 1, False, wmState, &type, &format, &n, &after, &data) == Success
        && data && n == 1 && format == 32)
        iconic = ((long *)data)[0] == IconicState;
    if (data) XFree(data);
    return iconic;
}

int ShowWindow(intptr_t hWnd, int nCmdShow)
{
    (void)nCmdShow;
    if (!Connect()) return 0;
    int wasVisible = IsWindowVisible(hWnd);
    XMapRaised(dpy, (Window)hWnd);
    XSync(dpy, False);
    return wasVisible;
}

int SetForegroundWindow(intptr_t hWnd)
{
    if (!Connect()) return 0;
    XRaiseWindow(dpy, (Window)hWnd);
    XSetInputFocus(dpy, (Window)hWnd, RevertToParent, CurrentTime);
    XSync(dpy, False);
    return 1;
}

/* The title as UTF-16, NUL-terminated and cut to count units; returns its length. */
int GetWindowText(intptr_t hWnd, uint16_t *text, int count)
{
    Atom type;
    int format, len = 0;
    unsigned long n = 0, after;
    unsigned char *title = NULL;
    if (count <= 0) return 0;
    text[0] = 0;
    if (!Connect()) return 0;
    if (XGetWindowProperty(dpy, (Window)hWnd, XInternAtom(dpy, "_NET_WM_NAME", False), 0, 4096, False,
                           XInternAtom(dpy, "UTF8_STRING", False), &type, &format, &n, &after, &title) != Success || !title || format != 8)
    {
        if (title) XFree(title);
        title = NULL;
        char *name = NULL;
        if (!XFetchName(dpy, (Window)hWnd, &name) || !name) return 0;
        title = (unsigned char *)name;
        n = strlen(name);
    }
    for (unsigned long i = 0; i < n && len < count - 1; )
    {
        unsigned char c = title[i];
        int extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        uint32_t cp = extra ? c & (0x3F >> extra) : c;
        for (i++; extra > 0 && i < n; extra--, i++) cp = (cp << 6) | (title[i] & 0x3F);
        if (cp >= 0x10000)
        {
            if (len + 2 > count - 1) break;
            cp -= 0x10000;
            text[len++] = (uint16_t)(0xD800 | (cp >> 10));
            text[len++] = (uint16_t)(0xDC00 | (cp & 0x3FF));
        }
        else text[len++] = (uint16_t)cp;
    }
    text[len] = 0;
    XFree(title);
    return len;
}
