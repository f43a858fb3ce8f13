/* Stand-in for Windows' user32.dll (FindWindow only), built as libUser32.so for Mono.
   Looks the window up among the X server's top-level windows (and the frames' children)
   by WM_NAME title and WM_CLASS class; a NULL argument matches anything. */
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <string.h>

static int ignore(Display *d, XErrorEvent *e) { return 0; }

static Window search(Display *d, Window w, const char *cls, const char *title, int depth)
{
    Window root, parent, *kids, found = 0;
    unsigned int n, i;
    if (!XQueryTree(d, w, &root, &parent, &kids, &n))
        return 0;
    for (i = 0; i < n && !found; i++) {
        char *name = NULL;
        XClassHint hint = { NULL, NULL };
        int named = XFetchName(d, kids[i], &name) && name;
        int classed = XGetClassHint(d, kids[i], &hint);
        if ((named || classed) && (!title || (named && strcmp(name, title) == 0))
            && (!cls || (classed && hint.res_class && strcmp(hint.res_class, cls) == 0)))
            found = kids[i];
        if (name) XFree(name);
        if (hint.res_name) XFree(hint.res_name);
        if (hint.res_class) XFree(hint.res_class);
        if (!found && !named && !classed && depth > 0)
            found = search(d, kids[i], cls, title, depth - 1);
    }
    if (kids) XFree(kids);
    return found;
}

void *FindWindow(const char *cls, const char *title)
{
    Display *d = XOpenDisplay(NULL);
    Window found;
    int (*old)(Display *, XErrorEvent *);
    if (!d)
        return NULL;
    old = XSetErrorHandler(ignore);
    found = search(d, DefaultRootWindow(d), cls, title, 1);
    XSync(d, False);
    XSetErrorHandler(old);
    XCloseDisplay(d);
    return (void *)found;
}
