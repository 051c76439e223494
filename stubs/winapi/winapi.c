/*
 * Stand-in for the Windows API (user32, kernel32, dwmapi, crypt32, shell32) under Mono on Linux. Mono's
 * dllmap in each program's App.config sends those DllImports here. Each function answers from
 * Linux and X11 where they hold the same fact, and plainly where they have none.
 */
#define _GNU_SOURCE
#include <X11/Xatom.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <X11/extensions/Xcomposite.h>
#include <dlfcn.h>
#include <errno.h>
#include <fcntl.h>
#include <openssl/evp.h>
#include <openssl/rand.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

typedef int BOOL;
typedef uint16_t WCHAR;
typedef struct { uint32_t cbData; unsigned char *pbData; } DATA_BLOB;

/* ---- kernel32 ---- */

/* The pid at the other end of the pipe's Unix socket. */
BOOL GetNamedPipeServerProcessId(intptr_t fd, uint32_t *pid)
{
    struct ucred cred;
    socklen_t length = sizeof cred;
    if (getsockopt((int)fd, SOL_SOCKET, SO_PEERCRED, &cred, &length) != 0) return 0;
    *pid = (uint32_t)cred.pid;
    return 1;
}

/* A process handle is its pid, for a pid that exists under /proc. */
intptr_t OpenProcess(uint32_t access, BOOL inherit, int pid)
{
    char path[64];
    struct stat info;
    (void)access; (void)inherit;
    snprintf(path, sizeof path, "/proc/%d", pid);
    return pid > 0 && stat(path, &info) == 0 ? pid : 0;
}

/* The executable path from /proc/PID/exe as UTF-16; size is the capacity in, the length out. */
BOOL QueryFullProcessImageNameW(intptr_t handle, uint32_t flags, WCHAR *name, uint32_t *size)
{
    char link[64], target[4096];
    (void)flags;
    snprintf(link, sizeof link, "/proc/%d/exe", (int)handle);
    ssize_t length = readlink(link, target, sizeof target - 1);
    if (length <= 0) return 0;
    uint32_t used = 0;
    for (ssize_t i = 0; i < length;) {
        uint32_t c = (unsigned char)target[i];
        int extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= extra ? 0x3F >> extra : 0x7F;
        for (int k = 1; k <= extra && i + k < length; k++) c = c << 6 | (target[i + k] & 0x3F);
        i += extra + 1;
        if (c >= 0x10000) {
            if (used + 2 >= *size) { errno = ENOBUFS; return 0; }
            c -= 0x10000;
            name[used++] = (WCHAR)(0xD800 | c >> 10);
            name[used++] = (WCHAR)(0xDC00 | (c & 0x3FF));
        } else {
            if (used + 1 >= *size) { errno = ENOBUFS; return 0; }
            name[used++] = (WCHAR)c;
        }
    }
    name[used] = 0;
    *size = used;
    return 1;
}

BOOL CloseHandle(intptr_t handle) { (void)handle; return 1; }

void *LocalFree(void *memory) { free(memory); return NULL; }

/* ---- crypt32: AES-256-GCM under a per-user key kept in a file only that user can read ---- */

static int user_key(unsigned char key[32])
{
    const char *home = getenv("HOME");
    char folder[4096], path[4200];
    if (!home) return 0;
    snprintf(folder, sizeof folder, "%s/.config/onyx-winapi", home);
    snprintf(path, sizeof path, "%s/user.key", folder);
    int fd = open(path, O_RDONLY);
    if (fd < 0) {
        /* Made on first use; O_EXCL lets only one process write it. */
        char parent[4200];
        snprintf(parent, sizeof parent, "%s/.config", home);
        mkdir(parent, 0700);
        mkdir(folder, 0700);
        fd = open(path, O_WRONLY | O_CREAT | O_EXCL, 0600);
        if (fd >= 0) {
            int ok = RAND_bytes(key, 32) == 1 && write(fd, key, 32) == 32;
            close(fd);
            return ok;
        }
        fd = open(path, O_RDONLY);
        if (fd < 0) return 0;
    }
    int ok = read(fd, key, 32) == 32;
    close(fd);
    return ok;
}

/* Output: 12-byte nonce, ciphertext, 16-byte tag. */
static BOOL seal(const DATA_BLOB *in, DATA_BLOB *out, int encrypt)
{
    unsigned char key[32];
    if (!in || !out || !user_key(key)) return 0;
    if (!encrypt && in->cbData < 28) return 0;
    uint32_t length = encrypt ? in->cbData + 28 : in->cbData - 28;
    unsigned char *result = malloc(length ? length : 1);
    EVP_CIPHER_CTX *context = EVP_CIPHER_CTX_new();
    int ok = result && context, written = 0, final = 0;
    if (ok && encrypt) {
        ok = RAND_bytes(result, 12) == 1
            && EVP_EncryptInit_ex(context, EVP_aes_256_gcm(), NULL, key, result) == 1
            && EVP_EncryptUpdate(context, result + 12, &written, in->pbData, (int)in->cbData) == 1
            && EVP_EncryptFinal_ex(context, result + 12 + written, &final) == 1
            && EVP_CIPHER_CTX_ctrl(context, EVP_CTRL_GCM_GET_TAG, 16, result + 12 + in->cbData) == 1;
    } else if (ok) {
        ok = EVP_DecryptInit_ex(context, EVP_aes_256_gcm(), NULL, key, in->pbData) == 1
            && EVP_DecryptUpdate(context, result, &written, in->pbData + 12, (int)length) == 1
            && EVP_CIPHER_CTX_ctrl(context, EVP_CTRL_GCM_SET_TAG, 16, in->pbData + 12 + length) == 1
            && EVP_DecryptFinal_ex(context, result + written, &final) == 1;
    }
    EVP_CIPHER_CTX_free(context);
    memset(key, 0, sizeof key);
    if (!ok) { free(result); return 0; }
    out->cbData = length;
    out->pbData = result;
    return 1;
}

BOOL CryptProtectData(DATA_BLOB *in, const WCHAR *description, void *entropy, void *reserved, void *prompt, uint32_t flags, DATA_BLOB *out)
{
    (void)description; (void)entropy; (void)reserved; (void)prompt; (void)flags;
    return seal(in, out, 1);
}

BOOL CryptUnprotectData(DATA_BLOB *in, WCHAR **description, void *entropy, void *reserved, void *prompt, uint32_t flags, DATA_BLOB *out)
{
    (void)description; (void)entropy; (void)reserved; (void)prompt; (void)flags;
    return seal(in, out, 0);
}


/* ---- shell32 (Velopack's start on an installed copy) ---- */

int SetCurrentProcessExplicitAppUserModelID(const WCHAR *id) { (void)id; return 0; }

/* ---- user32 ---- */

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Display *display;

static int ignore_errors(Display *d, XErrorEvent *e) { (void)d; (void)e; return 0; }

/* Our own connection to the X server; window ids are the same on every connection. */
static Display *x(void)
{
    if (!display && getenv("DISPLAY")) {
        display = XOpenDisplay(NULL);
        if (display) XSetErrorHandler(ignore_errors);
    }
    return display;
}

static Window parent_of(Window window)
{
    Window root, parent = 0, *children = NULL;
    unsigned int count;
    if (!XQueryTree(display, window, &root, &parent, &children, &count)) return 0;
    if (children) XFree(children);
    return parent == root ? 0 : parent;
}

static int property(Window window, const char *name, Atom type, unsigned long want, unsigned long *values)
{
    Atom actual;
    int format;
    unsigned long count, after;
    unsigned char *data = NULL;
    if (XGetWindowProperty(display, window, XInternAtom(display, name, False), 0, (long)want, False, type,
            &actual, &format, &count, &after, &data) != Success || !data) return 0;
    for (unsigned long i = 0; i < count && i < want; i++) values[i] = ((unsigned long *)data)[i];
    XFree(data);
    return (int)count;
}

/* The window that holds the program's top-level properties, else the child of the root. */
static Window top_level(Window window)
{
    Window found = 0, last = window;
    unsigned long value[5];
    for (Window w = window; w; w = parent_of(w)) {
        last = w;
        if (property(w, "_NET_WM_PID", XA_CARDINAL, 1, value) || property(w, "_MOTIF_WM_HINTS", AnyPropertyType, 5, value)) found = w;
    }
    return found ? found : last;
}

intptr_t GetForegroundWindow(void)
{
    unsigned long active = 0;
    int revert;
    Window focus = 0;
    pthread_mutex_lock(&lock);
    if (x()) {
        if (!property(DefaultRootWindow(display), "_NET_ACTIVE_WINDOW", XA_WINDOW, 1, &active) || !active) {
            XGetInputFocus(display, &focus, &revert);
            active = focus > PointerRoot ? focus : 0;
        }
    }
    pthread_mutex_unlock(&lock);
    return (intptr_t)active;
}

uint32_t GetWindowThreadProcessId(intptr_t hwnd, int *pid)
{
    unsigned long value = 0;
    int found = 0;
    pthread_mutex_lock(&lock);
    if (hwnd && x())
        for (Window w = (Window)hwnd; w && !found; w = parent_of(w))
            found = property(w, "_NET_WM_PID", XA_CARDINAL, 1, &value);
    pthread_mutex_unlock(&lock);
    if (pid) *pid = found ? (int)value : 0;
    return found ? (uint32_t)value : 0;
}

static int viewable(Window window)
{
    XWindowAttributes attributes;
    return XGetWindowAttributes(display, window, &attributes) && attributes.map_state == IsViewable;
}

BOOL IsWindowVisible(intptr_t hwnd)
{
    pthread_mutex_lock(&lock);
    int result = hwnd && x() && viewable(top_level((Window)hwnd));
    pthread_mutex_unlock(&lock);
    return result;
}

/* GWL_STYLE from the window manager hints: WS_CAPTION only when a title is asked for. */
int32_t GetWindowLongW(intptr_t hwnd, int index)
{
    unsigned long hints[5] = {0};
    int32_t style = 0;
    pthread_mutex_lock(&lock);
    if (index == -16 && hwnd && x()) {
        Window window = top_level((Window)hwnd);
        if (viewable(window)) style |= 0x10000000;
        if (property(window, "_MOTIF_WM_HINTS", AnyPropertyType, 5, hints) >= 3 && (hints[0] & 2)) {
            unsigned long d = hints[2];
            if (d & 1) d = 0x7E;
            if (d & 0x08) style |= 0x00C00000;
            if (d & 0x04) style |= 0x00040000;
            if (d & 0x10) style |= 0x00080000;
            if (d & 0x20) style |= 0x00020000;
            if (d & 0x40) style |= 0x00010000;
        } else style |= 0x00CF0000;
    }
    pthread_mutex_unlock(&lock);
    return style;
}

/* ---- dwmapi ---- */

/*
 * As the desktop window manager composes every window, the window is redirected to off-screen
 * storage (X Composite, drawn to the screen as before), so PrintWindow can read it anywhere.
 */
int DwmSetWindowAttribute(intptr_t hwnd, uint32_t attribute, const void *value, uint32_t size)
{
    int event, error;
    (void)attribute; (void)value; (void)size;
    pthread_mutex_lock(&lock);
    if (hwnd && x() && XCompositeQueryExtension(display, &event, &error)) {
        XCompositeRedirectWindow(display, top_level((Window)hwnd), CompositeRedirectAutomatic);
        XFlush(display);
    }
    pthread_mutex_unlock(&lock);
    return 0;
}

/* The HDC is libgdiplus' GpGraphics, busy until GdipReleaseDC: it is released, drawn on and taken again. */
BOOL PrintWindow(intptr_t hwnd, void *hdc, uint32_t flags)
{
    typedef int (*release_dc)(void *, void *);
    typedef int (*get_dc)(void *, void **);
    typedef int (*from_scan0)(int, int, int, int, void *, void **);
    typedef int (*draw)(void *, void *, int, int);
    typedef int (*dispose)(void *);
    void *gdiplus = dlopen("libgdiplus.so.0", RTLD_NOW), *bitmap = NULL, *again = NULL;
    int drawn = 0;
    (void)flags;
    if (!gdiplus) return 0;
    release_dc GdipReleaseDC = (release_dc)dlsym(gdiplus, "GdipReleaseDC");
    get_dc GdipGetDC = (get_dc)dlsym(gdiplus, "GdipGetDC");
    from_scan0 GdipCreateBitmapFromScan0 = (from_scan0)dlsym(gdiplus, "GdipCreateBitmapFromScan0");
    draw GdipDrawImageI = (draw)dlsym(gdiplus, "GdipDrawImageI");
    dispose GdipDisposeImage = (dispose)dlsym(gdiplus, "GdipDisposeImage");
    pthread_mutex_lock(&lock);
    XImage *image = NULL;
    int left = 0, top_offset = 0;
    if (hwnd && x() && GdipReleaseDC && GdipGetDC && GdipCreateBitmapFromScan0 && GdipDrawImageI && GdipDisposeImage) {
        XWindowAttributes attributes = {0};
        if (XGetWindowAttributes(display, (Window)hwnd, &attributes) && attributes.map_state == IsViewable)
            image = XGetImage(display, (Window)hwnd, 0, 0, (unsigned)attributes.width, (unsigned)attributes.height, AllPlanes, ZPixmap);
        if (!image && attributes.map_state == IsViewable) {
            /* Off screen: the pixels come from the composited storage of the top-level window. */
            Window top = top_level((Window)hwnd), child;
            int dx = 0, dy = 0;
            XTranslateCoordinates(display, (Window)hwnd, top, 0, 0, &dx, &dy, &child);
            XWindowAttributes outer;
            Pixmap pixmap = XCompositeNameWindowPixmap(display, top);
            XSync(display, False);
            if (pixmap && XGetWindowAttributes(display, top, &outer)) {
                /* Only the part of the window inside the top-level's storage. */
                int sx = dx > 0 ? dx : 0, sy = dy > 0 ? dy : 0;
                int ex = dx + attributes.width < outer.width ? dx + attributes.width : outer.width;
                int ey = dy + attributes.height < outer.height ? dy + attributes.height : outer.height;
                if (ex > sx && ey > sy)
                    image = XGetImage(display, pixmap, sx, sy, (unsigned)(ex - sx), (unsigned)(ey - sy), AllPlanes, ZPixmap);
                left = sx - dx;
                top_offset = sy - dy;
                XFreePixmap(display, pixmap);
            }
        }
    }
    pthread_mutex_unlock(&lock);
    if (image && image->bits_per_pixel == 32) {
        /* X leaves the fourth byte unset: the pixels are made opaque PixelFormat32bppARGB. */
        for (int row = 0; row < image->height; row++)
            for (int column = 0; column < image->width; column++)
                ((uint32_t *)(image->data + row * image->bytes_per_line))[column] |= 0xFF000000u;
        if (GdipReleaseDC(hdc, hdc) == 0) {
            drawn = GdipCreateBitmapFromScan0(image->width, image->height, image->bytes_per_line, 0x0026200A, image->data, &bitmap) == 0
                && GdipDrawImageI(hdc, bitmap, left, top_offset) == 0;
            if (bitmap) GdipDisposeImage(bitmap);
            GdipGetDC(hdc, &again);
        }
    }
    if (image) XDestroyImage(image);
    dlclose(gdiplus);
    return drawn;
}

static void activate(Window window)
{
    XEvent event = {0};
    event.xclient.type = ClientMessage;
    event.xclient.window = window;
    event.xclient.message_type = XInternAtom(display, "_NET_ACTIVE_WINDOW", False);
    event.xclient.format = 32;
    event.xclient.data.l[0] = 2;
    event.xclient.data.l[1] = CurrentTime;
    XSendEvent(display, DefaultRootWindow(display), False, SubstructureRedirectMask | SubstructureNotifyMask, &event);
}

/* Maps, raises and focuses the top-level window, waiting up to a second until it is shown. */
static BOOL bring_forward(intptr_t hwnd)
{
    int shown = 0;
    pthread_mutex_lock(&lock);
    if (hwnd && x()) {
        Window window = top_level((Window)hwnd);
        XMapRaised(display, window);
        activate(window);
        XFlush(display);
        for (int i = 0; i < 100 && !(shown = viewable(window)); i++) {
            struct timespec pause = {0, 10000000};
            nanosleep(&pause, NULL);
        }
    }
    pthread_mutex_unlock(&lock);
    return shown;
}

BOOL ShowWindow(intptr_t hwnd, int command)
{
    BOOL was = IsWindowVisible(hwnd);
    if (command == 9) bring_forward(hwnd);
    return was;
}

BOOL SetForegroundWindow(intptr_t hwnd) { return bring_forward(hwnd); }

/* The X screen's DPI, 96 when unknown. */
uint32_t GetDpiForWindow(intptr_t hwnd)
{
    uint32_t dpi = 96;
    (void)hwnd;
    pthread_mutex_lock(&lock);
    if (x()) {
        int screen = DefaultScreen(display), millimetres = DisplayWidthMM(display, screen);
        if (millimetres > 0) dpi = (uint32_t)(DisplayWidth(display, screen) * 25.4 / millimetres + 0.5);
    }
    pthread_mutex_unlock(&lock);
    return dpi;
}

BOOL AllowSetForegroundWindow(uint32_t pid) { (void)pid; return 1; }

BOOL ReleaseCapture(void) { return 1; }

/*
 * WinForms has already set the bounds; the top-level window only follows when it differs. Mono
 * keeps its X window inside the bounds by the frame it reckons, the offset of the client window.
 */
BOOL SetWindowPos(intptr_t hwnd, intptr_t after, int left, int top, int width, int height, uint32_t flags)
{
    (void)after; (void)flags;
    pthread_mutex_lock(&lock);
    if (hwnd && x() && width > 0 && height > 0) {
        Window window = top_level((Window)hwnd), child;
        XWindowAttributes attributes;
        int rx, ry, fx = 0, fy = 0;
        XTranslateCoordinates(display, (Window)hwnd, window, 0, 0, &fx, &fy, &child);
        width += 2 * fx;
        height += 2 * fy;
        if (width > 0 && height > 0 && XGetWindowAttributes(display, window, &attributes)
            && XTranslateCoordinates(display, window, DefaultRootWindow(display), 0, 0, &rx, &ry, &child)
            && (rx != left || ry != top || attributes.width != width || attributes.height != height)) {
            XMoveResizeWindow(display, window, left, top, (unsigned)width, (unsigned)height);
            XFlush(display);
        }
    }
    pthread_mutex_unlock(&lock);
    return 1;
}

BOOL DestroyIcon(intptr_t icon) { (void)icon; return 1; }

intptr_t SendMessage(intptr_t hwnd, int message, intptr_t wparam, intptr_t lparam)
{
    (void)hwnd; (void)message; (void)wparam; (void)lparam;
    return 0;
}
