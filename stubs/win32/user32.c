/* Stand-in for user32.dll under Mono (not the Windows library): GetForegroundWindow for
   MainWindow, over X11. The foreground window is the one the window manager names in
   _NET_ACTIVE_WINDOW on the root window, taken down to its only child: under Mono's X11 driver
   that child is the Form's Handle. 0 when there is no display or no active window. */
#include <stdint.h>
#include <X11/Xatom.h>
#include <X11/Xlib.h>

static int ignore(Display *display, XErrorEvent *error) { return 0; }

intptr_t GetForegroundWindow(void)
{
    Display *display = XOpenDisplay(NULL);
    Atom active, type;
    int format;
    unsigned long count, after;
    unsigned char *data = NULL;
    Window window = 0, root, parent, *children = NULL;
    unsigned int n = 0;
    int (*previous)(Display *, XErrorEvent *);
    if (!display) return 0;
    /* A window gone meanwhile must not end the process through Xlib's default handler; the
       handler Mono set is put back. */
    previous = XSetErrorHandler(ignore);
    active = XInternAtom(display, "_NET_ACTIVE_WINDOW", True);
    if (active != None && XGetWindowProperty(display, DefaultRootWindow(display), active, 0, 1, False, XA_WINDOW, &type, &format, &count, &after, &data) == Success && data) {
        if (count == 1) window = *(Window *)data;
        XFree(data);
    }
    if (window && XQueryTree(display, window, &root, &parent, &children, &n) && n == 1) window = children[0];
    if (children) XFree(children);
    XSync(display, False);
    XSetErrorHandler(previous);
    XCloseDisplay(display);
    return (intptr_t)window;
}
