/* Stand-in, for Mono on Linux/X11, for the Windows functions the app imports from user32.dll
 * (SendMessage, PostMessage, SetWindowPos, GetDpiForWindow, GetSystemMetricsForDpi, IsZoomed,
 * ReleaseCapture), dwmapi.dll (DwmExtendFrameIntoClientArea) and shell32.dll
 * (SetCurrentProcessExplicitAppUserModelID). The build compiles it once and places it beside the
 * exe as libuser32.so, libdwmapi.so and libshell32.so, the names Mono's DllImport looks for.
 * Window calls go on to Mono's own WinForms driver (System.Windows.Forms.XplatUI) through the
 * Mono embedding API, found in the running mono process with dlsym. */
#include <dlfcn.h>
#include <stdint.h>
#include <stdlib.h>

typedef void *P;
typedef intptr_t I;

static P api(const char *name) { return dlsym(RTLD_DEFAULT, name); }

static P image;

/* Finds a method of a System.Windows.Forms class once, keeping it in *slot. Every caller is a
 * managed thread inside a P/Invoke, already attached to the runtime. */
static P method(P *slot, const char *cls, const char *name, int argc)
{
    if (!image) image = ((P (*)(const char *))api("mono_image_loaded"))("System.Windows.Forms");
    if (!*slot) *slot = ((P (*)(P, const char *, int))api("mono_class_get_method_from_name"))(
        ((P (*)(P, const char *, const char *))api("mono_class_from_name"))(
            image, "System.Windows.Forms", cls), name, argc);
    return *slot;
}

/* Arguments go by address; a value-type result comes back boxed. A managed exception is not
 * caught here, so it reaches the managed caller. */
static P invoke(P m, P self, void **args)
{ return ((P (*)(P, P, void **, P *))api("mono_runtime_invoke"))(m, self, args, NULL); }

static void *unbox(P boxed) { return ((P (*)(P))api("mono_object_unbox"))(boxed); }

/* A P/Invoke leaves its thread GC-safe (Mono's BLOCKING state); the functions below run managed
 * code and take runtime locks, so each sets the thread running for its duration and back after. */
#define RUNNING void *stack, *cookie = ((P (*)(void **))api("mono_threads_enter_gc_unsafe_region"))(&stack)
#define BLOCKING ((void (*)(P, void **))api("mono_threads_exit_gc_unsafe_region"))(cookie, &stack)

/* Dispatched at once to the window's WndProc, so WM_NCHITTEST answers come from the form. Where
 * that falls through to Mono's default procedure, which answers 0 (HTNOWHERE), Windows' default
 * answer is given instead: HTCLIENT (1) for a point in the client area. Mono's default procedure
 * also ignores WM_SYSCOMMAND; its SC_RESTORE (0xF120) sets the form back to Normal here. */
I SendMessage(I window, int message, I wParam, I lParam)
{
    static P m, toClient, place, from, state;
    void *args[] = { &window, &message, &wParam, &lParam };
    RUNNING;
    I result = *(I *)unbox(invoke(method(&m, "XplatUI", "SendMessage", 4), NULL, args));
    if (message == 0x112 && (wParam & 0xFFF0) == 0xF120)
    {
        int normal = 0;
        void *handle[] = { &window }, *value[] = { &normal };
        P control = invoke(method(&from, "Control", "FromHandle", 1), NULL, handle);
        method(&state, "Form", "set_WindowState", 1);
        if (control && ((P (*)(P, P))api("mono_object_isinst"))(control,
            ((P (*)(P))api("mono_method_get_class"))(state)))
            invoke(state, control, value);
    }
    if (message == 0x84 && !result)
    {
        int x = (int16_t)lParam, y = (int16_t)(lParam >> 16), r[6];
        uint8_t toplevel = 0;
        void *point[] = { &window, &x, &y },
            *bounds[] = { &window, &toplevel, r, r + 1, r + 2, r + 3, r + 4, r + 5 };
        invoke(method(&toClient, "XplatUI", "ScreenToClient", 3), NULL, point);
        invoke(method(&place, "XplatUI", "GetWindowPos", 8), NULL, bounds);
        result = x >= 0 && y >= 0 && x < r[4] && y < r[5];
    }
    BLOCKING;
    return result;
}

int PostMessage(I window, int message, I wParam, I lParam)
{
    static P m;
    void *args[] = { &window, &message, &wParam, &lParam };
    RUNNING;
    int posted = *(uint8_t *)unbox(invoke(method(&m, "XplatUI", "PostMessage", 4), NULL, args));
    BLOCKING;
    return posted;
}

/* Only SWP_FRAMECHANGED (0x20), the flag the app uses, has an effect: the driver recalculates
 * the window's non-client area and repaints it. */
int SetWindowPos(I window, I after, int x, int y, int width, int height, unsigned flags)
{
    static P m;
    void *args[] = { &window };
    RUNNING;
    if (flags & 0x20) invoke(method(&m, "XplatUI", "RequestNCRecalc", 1), NULL, args);
    BLOCKING;
    return 1;
}

/* The X resource Xft.dpi, the setting libgdiplus draws with too, or 96 without it. */
unsigned GetDpiForWindow(I window)
{
    static unsigned dpi;
    void *x = dpi ? NULL : dlopen("libX11.so.6", RTLD_LAZY);
    P display = x ? ((P (*)(const char *))dlsym(x, "XOpenDisplay"))(NULL) : NULL;
    if (display)
    {
        const char *text = ((char *(*)(P, const char *, const char *))dlsym(x, "XGetDefault"))(
            display, "Xft", "dpi");
        dpi = text && atof(text) >= 1 ? (unsigned)(atof(text) + 0.5) : 96;
        ((int (*)(P))dlsym(x, "XCloseDisplay"))(display);
    }
    return dpi ? dpi : 96;
}

/* The Windows 10 values at 96 DPI of the metrics the app asks for (SM_CYCAPTION 23;
 * SM_CXSIZEFRAME, SM_CYSIZEFRAME and SM_CXPADDEDBORDER 4), scaled as Windows does (MulDiv). */
int GetSystemMetricsForDpi(int index, unsigned dpi)
{
    int value = index == 4 ? 23 : index == 32 || index == 33 || index == 92 ? 4 : 0;
    return (value * (int)dpi + 48) / 96;
}

/* True only for a form whose state is Maximized, like WS_MAXIMIZE on a top-level window. */
int IsZoomed(I window)
{
    static P from, state;
    void *args[] = { &window };
    RUNNING;
    P control = invoke(method(&from, "Control", "FromHandle", 1), NULL, args);
    method(&state, "Form", "get_WindowState", 0);
    int zoomed = control && ((P (*)(P, P))api("mono_object_isinst"))(control,
        ((P (*)(P))api("mono_method_get_class"))(state)) &&
        *(int *)unbox(invoke(state, control, NULL)) == 2;
    BLOCKING;
    return zoomed;
}

/* Ends the driver's pointer grab, whichever window holds it, which then gets WM_CAPTURECHANGED. */
int ReleaseCapture(void)
{
    static P info, ungrab;
    I window = 0;
    uint8_t confined;
    int area[4];
    void *args[] = { &window, &confined, area }, *release[] = { &window };
    RUNNING;
    invoke(method(&info, "XplatUI", "GrabInfo", 3), NULL, args);
    if (window) invoke(method(&ungrab, "XplatUI", "UngrabWindow", 1), NULL, release);
    BLOCKING;
    return 1;
}

/* X11 has no composited frame to extend: the app draws its own title band, so this succeeds
 * with nothing to do (S_OK). */
int DwmExtendFrameIntoClientArea(I window, const int *margins) { return 0; }

/* Windows keeps the ID for taskbar grouping, which X11 does not have; as there, an ID that is
 * missing or over 128 characters is E_INVALIDARG, and any other succeeds (S_OK). */
int SetCurrentProcessExplicitAppUserModelID(const uint16_t *id)
{
    int length = 0;
    while (id && id[length] && length <= 128) length++;
    return id && length <= 128 ? 0 : (int)0x80070057;
}
