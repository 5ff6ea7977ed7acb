/* Stand-in for Windows' user32.dll, with only the members DesktopCapture and MinimizeGuard call.
   Mono, asked for "user32.dll", loads it as libuser32.so from LD_LIBRARY_PATH.
   Screen sizes come from the X display named by DISPLAY. Windows come from a plain model of one
   top-level window, handle 0x1, read from USER32_WINDOW=pid,left,top,right,bottom,style,zoomed
   (style in hex, zoomed 0 or 1). */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <X11/Xlib.h>

typedef struct { int x, y; } POINT;
typedef struct { unsigned pid; int left, top, right, bottom; unsigned style; int zoomed; } ModelWindow;

static Display *display(void) {
    static Display *d;
    if (!d) d = XOpenDisplay(NULL);
    return d;
}

/* The model's window, or NULL where USER32_WINDOW is unset or malformed. */
static const ModelWindow *model(void) {
    static ModelWindow w;
    const char *s = getenv("USER32_WINDOW");
    if (!s || sscanf(s, "%u,%d,%d,%d,%d,%x,%d", &w.pid, &w.left, &w.top, &w.right, &w.bottom,
                     &w.style, &w.zoomed) != 7) return NULL;
    return &w;
}

static const ModelWindow *window(void *handle) { return handle == (void *)1 ? model() : NULL; }

int GetSystemMetrics(int index) {
    Display *d = display();
    if (!d) return 0;
    switch (index) {
    case 0: case 78: return DisplayWidth(d, DefaultScreen(d));  /* SM_CXSCREEN, SM_CXVIRTUALSCREEN */
    case 1: case 79: return DisplayHeight(d, DefaultScreen(d)); /* SM_CYSCREEN, SM_CYVIRTUALSCREEN */
    default: return 0; /* 76 and 77, the virtual screen's origin, among them */
    }
}

/* X has no DPI virtualisation, so every awareness call succeeds. */
int SetProcessDpiAwarenessContext(void *context) { return 1; }
int SetProcessDPIAware(void) { return 1; }
void *SetThreadDpiAwarenessContext(void *context) { return context; }

int GetCursorPos(POINT *point) {
    Display *d = display();
    Window root, child;
    int wx, wy;
    unsigned mask;
    return d && XQueryPointer(d, DefaultRootWindow(d), &root, &child, &point->x, &point->y, &wx, &wy, &mask);
}

void *WindowFromPoint(POINT p) {
    const ModelWindow *w = model();
    return w && p.x >= w->left && p.x < w->right && p.y >= w->top && p.y < w->bottom ? (void *)1 : NULL;
}

void *GetAncestor(void *handle, unsigned flags) { return handle; }

unsigned GetWindowThreadProcessId(void *handle, unsigned *pid) {
    const ModelWindow *w = window(handle);
    *pid = w ? w->pid : 0;
    return w ? 1 : 0;
}

/* Answers WM_NCHITTEST by a standard caption 30 pixels high, with 46-pixel buttons at its right. */
intptr_t SendMessageTimeout(void *handle, unsigned message, uintptr_t wParam, intptr_t lParam,
                            unsigned flags, unsigned timeout, uintptr_t *result) {
    const ModelWindow *w = window(handle);
    if (!w || message != 0x84) return 0;
    int x = (short)(lParam & 0xffff), y = (short)((lParam >> 16) & 0xffff);
    if (y >= w->top + 30) *result = 1;              /* HTCLIENT */
    else if (x >= w->right - 46) *result = 20;      /* HTCLOSE */
    else if (x >= w->right - 92) *result = 9;       /* HTMAXBUTTON */
    else if (x >= w->right - 138) *result = 8;      /* HTMINBUTTON */
    else *result = 2;                               /* HTCAPTION */
    return 1;
}

int GetWindowLong(void *handle, int index) {
    const ModelWindow *w = window(handle);
    return w ? (int)w->style : 0;
}

int IsZoomed(void *handle) {
    const ModelWindow *w = window(handle);
    return w && w->zoomed;
}

int PostMessage(void *handle, unsigned message, uintptr_t wParam, intptr_t lParam) {
    fprintf(stderr, "PostMessage %p 0x%x 0x%lx\n", handle, message, (unsigned long)wParam);
    return 1;
}
