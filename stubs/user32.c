/* Stand-in for the user32.dll calls of AbrirAnaquelia.cs over X11 (Xvfb, no window manager),
   built as libuser32.so beside the exe, where Mono finds it for DllImport("user32.dll").
   A window handle is an X window id; the top-level windows are the root window's children. */
#include <stdint.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>

#define WM_CLOSE 0x0010
#define VENTANA(h) ((Window)(uintptr_t)(h))

static int ignorar(Display *d, XErrorEvent *e) { return 0; }

/* Opened on first use; windows that vanish meanwhile give errors that are ignored. */
static Display *pantalla(void)
{
    static Display *d;
    if (!d && (d = XOpenDisplay(NULL))) XSetErrorHandler(ignorar);
    return d;
}

/* A window's property of any type and its count of items, or NULL (also with no display). */
static unsigned char *propiedad(Window w, const char *nombre, unsigned long *n)
{
    Atom tipo; int formato; unsigned long resto; unsigned char *datos = NULL;
    if (!pantalla()) return NULL;
    if (XGetWindowProperty(pantalla(), w, XInternAtom(pantalla(), nombre, False), 0, 1024, False,
            AnyPropertyType, &tipo, &formato, n, &resto, &datos) != Success || tipo == None) {
        if (datos) XFree(datos);
        return NULL;
    }
    return datos;
}

int EnumWindows(int (*cb)(void *, void *), void *lParam)
{
    Window raiz, padre, *hijos; unsigned int n, i;
    if (!pantalla() || !XQueryTree(pantalla(), DefaultRootWindow(pantalla()), &raiz, &padre, &hijos, &n)) return 0;
    for (i = 0; i < n && cb((void *)(uintptr_t)hijos[i], lParam); i++) {}
    if (hijos) XFree(hijos);
    return 1;
}

unsigned int GetWindowThreadProcessId(void *h, unsigned int *pid)
{
    unsigned long n;
    unsigned char *datos = propiedad(VENTANA(h), "_NET_WM_PID", &n);
    *pid = datos && n ? (unsigned int)*(unsigned long *)datos : 0;
    if (datos) XFree(datos);
    return *pid;
}

int IsWindowVisible(void *h)
{
    XWindowAttributes a;
    return pantalla() && XGetWindowAttributes(pantalla(), VENTANA(h), &a) && a.map_state == IsViewable;
}

int GetWindowTextLength(void *h)
{
    unsigned long n = 0;
    unsigned char *datos = propiedad(VENTANA(h), "WM_NAME", &n);
    if (datos) XFree(datos);
    return datos ? (int)n : 0;
}

int IsIconic(void *h)
{
    unsigned long n;
    unsigned char *datos = propiedad(VENTANA(h), "WM_STATE", &n);
    int iconica = datos && n && *(unsigned long *)datos == IconicState;
    if (datos) XFree(datos);
    return iconica;
}

int ShowWindow(void *h, int cmd)
{
    int visible = IsWindowVisible(h);
    if (!pantalla()) return 0;
    XMapRaised(pantalla(), VENTANA(h));
    XFlush(pantalla());
    return visible;
}

int SetForegroundWindow(void *h)
{
    if (!pantalla()) return 0;
    XRaiseWindow(pantalla(), VENTANA(h));
    XSetInputFocus(pantalla(), VENTANA(h), RevertToParent, CurrentTime);
    XFlush(pantalla());
    return 1;
}

int PostMessage(void *h, unsigned int msg, void *w, void *l)
{
    XEvent e = {0};
    if (!pantalla() || msg != WM_CLOSE) return 0;
    e.xclient.type = ClientMessage;
    e.xclient.window = VENTANA(h);
    e.xclient.message_type = XInternAtom(pantalla(), "WM_PROTOCOLS", False);
    e.xclient.format = 32;
    e.xclient.data.l[0] = XInternAtom(pantalla(), "WM_DELETE_WINDOW", False);
    e.xclient.data.l[1] = CurrentTime;
    if (!XSendEvent(pantalla(), VENTANA(h), False, NoEventMask, &e)) return 0;
    XFlush(pantalla());
    return 1;
}
