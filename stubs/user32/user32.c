/* Stand-in for the user32.dll calls of the focus helper, for builds off Windows: the desktop is the
 * X display named by DISPLAY. A window handle is the X window id. With no display, every call answers
 * as Windows would with no window and no key down. Built as libuser32.dll.so, the name that .NET on
 * Linux probes for DllImport("user32.dll"). */
#include <pthread.h>
#include <stdint.h>
#include <X11/Xlib.h>
#include <X11/keysym.h>
#include <X11/extensions/XRes.h>

#define SW_RESTORE 9

static Display *display;
static pthread_once_t opened = PTHREAD_ONCE_INIT;
/* Serializes the calls, so that an X error is seen by the call that caused it. */
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int failed;

/* Xlib's default handler ends the process, e.g. on a bad window id; this one only notes the error. */
static int on_error(Display *d, XErrorEvent *e)
{
    (void)d; (void)e;
    failed = 1;
    return 0;
}

static void open_display(void)
{
    XInitThreads();
    XSetErrorHandler(on_error);
    display = XOpenDisplay(NULL);
}

static Display *begin(void)
{
    pthread_once(&opened, open_display);
    if (!display) return NULL;
    pthread_mutex_lock(&lock);
    failed = 0;
    return display;
}

static void end(void) { pthread_mutex_unlock(&lock); }

/* The window's map state (IsUnmapped, IsUnviewable or IsViewable); -1 when it does not exist. */
static int map_state(uintptr_t hwnd)
{
    Display *d = begin();
    if (!d) return -1;
    XWindowAttributes a;
    int state = hwnd != 0 && XGetWindowAttributes(d, (Window)hwnd, &a) && !failed ? a.map_state : -1;
    end();
    return state;
}

uintptr_t GetForegroundWindow(void)
{
    Display *d = begin();
    if (!d) return 0;
    Window focus, root = DefaultRootWindow(d), parent, *children;
    unsigned int count;
    int revert;
    XGetInputFocus(d, &focus, &revert);
    /* Walk up to the top-level window, the one whose parent is the root. */
    while (focus != None && focus != PointerRoot && focus != root && XQueryTree(d, focus, &root, &parent, &children, &count))
    {
        if (children) XFree(children);
        if (parent == root) break;
        focus = parent;
    }
    uintptr_t top = focus == None || focus == PointerRoot || focus == root || failed ? 0 : (uintptr_t)focus;
    end();
    return top;
}

int IsWindow(uintptr_t hwnd) { return map_state(hwnd) >= 0; }

int IsWindowVisible(uintptr_t hwnd) { return map_state(hwnd) == IsViewable; }

int IsIconic(uintptr_t hwnd) { return map_state(hwnd) == IsUnmapped; }

/* SW_RESTORE maps and raises the window; answers whether it was visible before. */
int ShowWindowAsync(uintptr_t hwnd, int show)
{
    int state = map_state(hwnd);
    Display *d = begin();
    if (!d) return 0;
    if (show == SW_RESTORE && state >= 0)
    {
        XMapRaised(d, (Window)hwnd);
        XFlush(d);
    }
    end();
    return state > IsUnmapped;
}

/* Raises the window and gives it the input focus; false when the server refuses. */
int SetForegroundWindow(uintptr_t hwnd)
{
    Display *d = begin();
    if (!d) return 0;
    XRaiseWindow(d, (Window)hwnd);
    XSetInputFocus(d, (Window)hwnd, RevertToParent, CurrentTime);
    XSync(d, False);
    int done = hwnd != 0 && !failed;
    end();
    return done;
}

/* WM_NULL: a round trip to the server, nonzero when it answers and the window exists. */
intptr_t SendMessageTimeout(uintptr_t hwnd, unsigned int msg, uintptr_t wparam, intptr_t lparam,
                            unsigned int flags, unsigned int timeout, uintptr_t *result)
{
    (void)msg; (void)wparam; (void)lparam; (void)flags; (void)timeout;
    *result = 0;
    return map_state(hwnd) >= 0;
}

/* The pid of the client that created the window, through the X-Resource extension; 0 when unknown.
 * The pid stands for the thread id too. */
unsigned int GetWindowThreadProcessId(uintptr_t hwnd, unsigned int *pid)
{
    *pid = 0;
    Display *d = begin();
    if (!d) return 0;
    XResClientIdSpec spec = { (XID)hwnd, XRES_CLIENT_ID_PID_MASK };
    long count = 0;
    XResClientIdValue *values = NULL;
    if (hwnd != 0 && XResQueryClientIds(d, 1, &spec, &count, &values) == Success && !failed)
        for (long i = 0; i < count && *pid == 0; i++)
        {
            pid_t owner = XResGetClientPid(&values[i]);
            if (owner > 0) *pid = (unsigned int)owner;
        }
    if (values) XResClientIdsDestroy(count, values);
    end();
    return *pid;
}

/* Windows virtual-key codes to X keysyms; a second keysym is the right-hand key of a generic one. */
static int keysyms(int vk, KeySym *sym)
{
    if (vk >= 'A' && vk <= 'Z') { sym[0] = XK_a + (vk - 'A'); return 1; }
    if (vk >= '0' && vk <= '9') { sym[0] = XK_0 + (vk - '0'); return 1; }
    if (vk >= 0x70 && vk <= 0x87) { sym[0] = XK_F1 + (vk - 0x70); return 1; }
    switch (vk)
    {
    case 0x20: sym[0] = XK_space; return 1;
    case 0x0D: sym[0] = XK_Return; return 1;
    case 0x1B: sym[0] = XK_Escape; return 1;
    case 0x09: sym[0] = XK_Tab; return 1;
    case 0x10: sym[0] = XK_Shift_L; sym[1] = XK_Shift_R; return 2;
    case 0x11: sym[0] = XK_Control_L; sym[1] = XK_Control_R; return 2;
    case 0x12: sym[0] = XK_Alt_L; sym[1] = XK_Alt_R; return 2;
    case 0xA0: sym[0] = XK_Shift_L; return 1;
    case 0xA1: sym[0] = XK_Shift_R; return 1;
    case 0xA2: sym[0] = XK_Control_L; return 1;
    case 0xA3: sym[0] = XK_Control_R; return 1;
    case 0xA4: sym[0] = XK_Alt_L; return 1;
    case 0xA5: sym[0] = XK_Alt_R; return 1;
    case 0x5B: sym[0] = XK_Super_L; return 1;
    case 0x5C: sym[0] = XK_Super_R; return 1;
    default: return 0;
    }
}

/* 0x8000 while the key is down. */
short GetAsyncKeyState(int vk)
{
    KeySym sym[2];
    int n = keysyms(vk, sym);
    Display *d = begin();
    if (!d) return 0;
    char keys[32];
    int down = 0;
    XQueryKeymap(d, keys);
    for (int i = 0; i < n && !down; i++)
    {
        KeyCode code = XKeysymToKeycode(d, sym[i]);
        down = code != 0 && (keys[code / 8] >> (code % 8)) & 1;
    }
    end();
    return down ? (short)0x8000 : 0;
}
