/* win32_standin.c - a stand-in for the Windows desktop API (user32, oleacc, ole32, shcore,
 * kernel32) so that pacs_helper.exe can run under Mono on Linux.  This is NOT Windows: it only
 * answers the calls pacs_helper makes, from a small fake desktop kept in a text file.
 *
 * Build: gcc -shared -fPIC -O2 -Wall -o OUT/libuser32.so stubs/win32_standin.c -lX11 -lpthread
 * and symlink liboleacc.so, libole32.so, libshcore.so, libkernel32.so to it beside the .exe.
 *
 * Desktop file: path in $PACS_DESKTOP, read on the first call (unset/missing = empty desktop),
 * rewritten whole (FILE.tmp + rename) after every call that changes state.  UTF-8, one item a
 * line, '#' and blank lines ignored:
 *   foreground 0x10010          the foreground top window
 *   focus 0x10012               the control with the keyboard focus
 *   window H parent=P rect=l,t,r,b proc=NAME class=NAME [hidden] [disabled] [minimized]
 *          sel=START,END text=...
 * parent=0 is a top window (a parent's line comes before its children); rect is in screen
 * coordinates; proc= names the owning process (children inherit it); sel END is the caret;
 * text= comes last and runs to the end of the line, with escapes \\ \r \n \t.  File order is the
 * Z order of top windows (first = topmost) and the order of children.  Handles are 0x hex or
 * decimal.  Unknown handles (e.g. Mono's own X windows) behave like closed windows.
 * The cursor, mouse buttons and CLIPBOARD use the real X display ($DISPLAY) when there is one. */
#define _GNU_SOURCE
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <pthread.h>
#include <unistd.h>
#include <dirent.h>
#include <time.h>
#include <sys/select.h>
#include <sys/syscall.h>
#include <X11/Xlib.h>
#include <X11/Xatom.h>

typedef void *HWND;
typedef int32_t BOOL;
typedef uint32_t DWORD, UINT;
typedef intptr_t WPARAM, LPARAM, LRESULT;
typedef uint16_t WCHAR;                      /* UTF-16 unit; wchar_t is 4 bytes on Linux */
typedef struct { int32_t x, y; } POINT;
typedef struct { int32_t left, top, right, bottom; } RECT;
typedef int (*ENUMPROC)(HWND, LPARAM);
typedef struct { DWORD cbSize, flags; HWND hwndActive, hwndFocus, hwndCapture, hwndMenuOwner,
                 hwndMoveSize, hwndCaret; RECT rcCaret; } GUITHREADINFO;
typedef struct { int32_t dx, dy; DWORD mouseData, dwFlags, time; uintptr_t dwExtraInfo; } MOUSEINPUT;
typedef struct { uint16_t wVk, wScan; DWORD dwFlags, time; uintptr_t dwExtraInfo; } KEYBDINPUT;
typedef struct { DWORD type; union { MOUSEINPUT mi; KEYBDINPUT ki; } u; } INPUT;
_Static_assert(sizeof(INPUT) == 40, "INPUT must be 40 bytes");
_Static_assert(sizeof(GUITHREADINFO) == 72, "GUITHREADINFO must be 72 bytes");

/* ------------------------------------------------------------------ the fake desktop */
typedef struct {
    uintptr_t h, parent;
    RECT rc;
    int hidden, disabled, minimized;
    int sel0, sel1, len;                     /* selection anchor and caret; text length */
    WCHAR *text;                             /* always NUL-terminated */
    char proc[64], cls[128];
} Win;

static Win *W;                               /* top windows in Z order; children after parents */
static int NW, loaded, dirty;
static uintptr_t fg, focus;
static char header[4096];                    /* the file's leading comment lines, kept on save */
static pthread_mutex_t mu = PTHREAD_RECURSIVE_MUTEX_INITIALIZER_NP;
static const WCHAR empty[1];

/* every entry point runs under the lock; a call that changed something rewrites the file */
#define ENTER pthread_mutex_lock(&mu); load()
#define LEAVE do { if (dirty) save(); dirty = 0; pthread_mutex_unlock(&mu); } while (0)
#define SMIN(w) ((w)->sel0 < (w)->sel1 ? (w)->sel0 : (w)->sel1)
#define SMAX(w) ((w)->sel0 < (w)->sel1 ? (w)->sel1 : (w)->sel0)

static Win *find(uintptr_t h) {
    for (int i = 0; h && i < NW; i++)
        if (W[i].h == h) return &W[i];
    return NULL;
}
#define FIND(hw) find((uintptr_t)(hw))

static Win *top_of(Win *w) { while (w && w->parent) w = find(w->parent); return w; }
static DWORD tid_of(Win *t) { return t ? ((DWORD)t->h ? (DWORD)t->h : 1) : 0; }   /* a thread per top window */
static int inside(RECT r, int x, int y) { return x >= r.left && x < r.right && y >= r.top && y < r.bottom; }
static int clampi(int v, int lo, int hi) { return v < lo ? lo : v > hi ? hi : v; }

static int visible(Win *w) {   /* hidden if it or an ancestor is */
    for (; w; w = find(w->parent))
        if (w->hidden) return 0;
    return 1;
}

/* the handles of parent's children in order; deep = with all descendants, depth-first */
static int collect(uintptr_t parent, uintptr_t *out, int n, int deep) {
    for (int i = 0; i < NW; i++)
        if (W[i].parent == parent) {
            out[n++] = W[i].h;
            if (deep) n = collect(W[i].h, out, n, 1);
        }
    return n;
}

/* deepest visible window under a screen point: top windows in Z order, then children */
static Win *deepest(uintptr_t parent, int x, int y) {
    for (int i = 0; i < NW; i++) {
        Win *w = &W[i], *c;
        if (w->parent == parent && !w->hidden && !w->minimized && !(parent && w->disabled) && inside(w->rc, x, y))
            return (c = deepest(w->h, x, y)) ? c : w;
    }
    return NULL;
}

static void to_front(Win *t) {   /* a top window becomes first in Z order */
    Win tmp = *t;
    memmove(W + 1, W, (t - W) * sizeof *W);
    W[0] = tmp;
    dirty = 1;
}

static void shift(uintptr_t h, int dx, int dy) {   /* move a window with all its descendants */
    for (int i = 0; i < NW; i++)
        if (W[i].h == h) { W[i].rc.left += dx; W[i].rc.right += dx; W[i].rc.top += dy; W[i].rc.bottom += dy; }
        else if (W[i].parent == h) shift(W[i].h, dx, dy);
}

/* a click: the control under the point gets the focus, caret at its end, its top window in front */
static void click_at(int x, int y) {
    Win *w = deepest(0, x, y);
    if (!w) return;
    focus = w->h;
    w->sel0 = w->sel1 = w->len;
    fg = top_of(w)->h;
    to_front(top_of(w));
}

/* ------------------------------------------------------------------ UTF-8 <-> UTF-16 */
static WCHAR *u8to16(const char *s, int *n) {
    const unsigned char *p = (const unsigned char *)s;
    WCHAR *o = malloc((strlen(s) + 1) * sizeof *o);
    int k = 0;
    while (*p) {
        uint32_t c = *p++;
        int extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (c >= 0x80 && c < 0xC0) c = 0xFFFD;
        else if (extra) {
            c &= 0x3F >> extra;
            for (; extra && (*p & 0xC0) == 0x80; extra--) c = c << 6 | (*p++ & 0x3F);
            if (extra || c > 0x10FFFF) c = 0xFFFD;
        }
        if (c >= 0x10000) { c -= 0x10000; o[k++] = 0xD800 | c >> 10; o[k++] = 0xDC00 | (c & 0x3FF); }
        else o[k++] = c;
    }
    o[k] = 0;
    *n = k;
    return o;
}

static char *u16to8(const WCHAR *s, int n) {
    unsigned char *o = malloc(n * 3 + 1), *q = o;
    for (int i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *q++ = c;
        else if (c < 0x800) { *q++ = 0xC0 | c >> 6; *q++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *q++ = 0xE0 | c >> 12; *q++ = 0x80 | (c >> 6 & 0x3F); *q++ = 0x80 | (c & 0x3F); }
        else { *q++ = 0xF0 | c >> 18; *q++ = 0x80 | (c >> 12 & 0x3F);
               *q++ = 0x80 | (c >> 6 & 0x3F); *q++ = 0x80 | (c & 0x3F); }
    }
    *q = 0;
    return (char *)o;
}

static int u16len(const WCHAR *s) { int n = 0; while (s && s[n]) n++; return n; }

static int copy_out(WCHAR *buf, int size, const WCHAR *s, int len) {   /* size-1 units + NUL */
    if (!buf || size <= 0) return 0;
    int k = len < size - 1 ? len : size - 1;
    memcpy(buf, s, k * sizeof *buf);
    buf[k] = 0;
    return k;
}

/* ------------------------------------------------------------------ load / save the file */
static uintptr_t num(const char *s) {
    s += strspn(s, " ");
    return (s[0] == '0' && (s[1] == 'x' || s[1] == 'X')) ? strtoull(s + 2, NULL, 16) : strtoull(s, NULL, 10);
}

static void parse_window(char *s, int lineno) {
    Win w = { .h = num(s) };
    char none[1] = "", *text = none, *q;
    for (s += strspn(s, " "), s += strcspn(s, " "); *(s += strspn(s, " ")); ) {
        if (!strncmp(s, "text=", 5)) { text = s + 5; break; }
        char *e = s + strcspn(s, " "), c = *e;
        *e = 0;
        if (!strncmp(s, "parent=", 7)) w.parent = num(s + 7);
        else if (!strncmp(s, "rect=", 5))
            sscanf(s + 5, "%d,%d,%d,%d", &w.rc.left, &w.rc.top, &w.rc.right, &w.rc.bottom);
        else if (!strncmp(s, "proc=", 5)) snprintf(w.proc, sizeof w.proc, "%s", s + 5);
        else if (!strncmp(s, "class=", 6)) snprintf(w.cls, sizeof w.cls, "%s", s + 6);
        else if (!strncmp(s, "sel=", 4)) sscanf(s + 4, "%d,%d", &w.sel0, &w.sel1);
        else if (!strcmp(s, "hidden")) w.hidden = 1;
        else if (!strcmp(s, "disabled")) w.disabled = 1;
        else if (!strcmp(s, "minimized")) w.minimized = 1;
        else fprintf(stderr, "win32_standin: line %d: unknown token '%s'\n", lineno, s);
        *e = c;
        s = e;
    }
    if (!w.h || find(w.h) || (w.parent && !find(w.parent))) {
        fprintf(stderr, "win32_standin: line %d: bad or repeated handle, or parent not seen yet\n", lineno);
        return;
    }
    q = text;                                /* undo the escapes \\ \r \n \t in place */
    for (char *p = text; *p; p++) {
        const char *k = *p == '\\' && p[1] ? strchr("\\rnt", p[1]) : NULL;
        *q++ = k ? "\\\r\n\t"[k - "\\rnt"] : *p;
        p += k != NULL;
    }
    *q = 0;
    w.text = u8to16(text, &w.len);
    w.sel0 = clampi(w.sel0, 0, w.len);
    w.sel1 = clampi(w.sel1, 0, w.len);
    W = realloc(W, (NW + 1) * sizeof *W);
    W[NW++] = w;
}

static void load(void) {
    if (loaded) return;
    loaded = 1;
    const char *path = getenv("PACS_DESKTOP");
    FILE *f = path ? fopen(path, "r") : NULL;
    char *line = NULL;
    size_t cap = 0;
    ssize_t n;
    int body = 0, lineno = 0;
    while (f && (n = getline(&line, &cap, f)) >= 0) {
        lineno++;
        while (n && (line[n - 1] == '\n' || line[n - 1] == '\r')) line[--n] = 0;
        char *s = line + strspn(line, " \t");
        if (*s == '#' || !*s) {
            if (!body && strlen(header) + n + 2 < sizeof header) strcat(strcat(header, line), "\n");
            continue;
        }
        body = 1;
        if (!strncmp(s, "foreground ", 11)) fg = num(s + 11);
        else if (!strncmp(s, "focus ", 6)) focus = num(s + 6);
        else if (!strncmp(s, "window ", 7)) parse_window(s + 7, lineno);
        else fprintf(stderr, "win32_standin: line %d ignored\n", lineno);
    }
    free(line);
    if (f) fclose(f);
}

static void save(void) {
    const char *path = getenv("PACS_DESKTOP");
    char tmp[4096];
    snprintf(tmp, sizeof tmp, "%s.tmp", path ? path : "");
    FILE *f = path ? fopen(tmp, "w") : NULL;
    if (!f) return;
    fprintf(f, "%sforeground %#lx\nfocus %#lx\n", header, (unsigned long)fg, (unsigned long)focus);
    uintptr_t *order = malloc((NW + 1) * sizeof *order);    /* each top window, then its tree */
    int n = collect(0, order, 0, 1);
    for (int i = 0; i < n; i++) {
        Win *w = find(order[i]);
        fprintf(f, "window %#lx parent=%#lx rect=%d,%d,%d,%d", (unsigned long)w->h, (unsigned long)w->parent,
                w->rc.left, w->rc.top, w->rc.right, w->rc.bottom);
        if (w->proc[0]) fprintf(f, " proc=%s", w->proc);
        fprintf(f, " class=%s%s%s%s", w->cls, w->hidden ? " hidden" : "", w->disabled ? " disabled" : "",
                w->minimized ? " minimized" : "");
        if (w->sel0 || w->sel1) fprintf(f, " sel=%d,%d", w->sel0, w->sel1);
        fputs(" text=", f);
        char *u = u16to8(w->text, w->len);
        for (char *p = u; *p; p++)
            if (*p == '\\' || *p == '\r' || *p == '\n' || *p == '\t')
                fprintf(f, "\\%c", *p == '\r' ? 'r' : *p == '\n' ? 'n' : *p == '\t' ? 't' : '\\');
            else fputc(*p, f);
        fputc('\n', f);
        free(u);
    }
    free(order);
    if (fclose(f) == 0) rename(tmp, path);
}

/* ------------------------------------------------------------------ text editing */
static void replace_sel(Win *w, const WCHAR *s, int n) {   /* the caret ends after the new text */
    int a = clampi(SMIN(w), 0, w->len), b = clampi(SMAX(w), 0, w->len);
    WCHAR *t = malloc((w->len - (b - a) + n + 1) * sizeof *t);
    memcpy(t, w->text, a * sizeof *t);
    memcpy(t + a, s, n * sizeof *t);
    memcpy(t + a + n, w->text + b, (w->len - b) * sizeof *t);
    w->len += n - (b - a);
    t[w->len] = 0;
    free(w->text);
    w->text = t;
    w->sel0 = w->sel1 = a + n;
    dirty = 1;
}

static void type_char(Win *w, WCHAR c) {   /* as an edit control takes WM_CHAR */
    static const WCHAR crlf[2] = { '\r', '\n' };
    if (c == '\r') replace_sel(w, crlf, 2);
    else if (c >= 32 || c == '\t') replace_sel(w, &c, 1);
}

static LRESULT message(Win *w, UINT msg, WPARAM wp, LPARAM lp) {
    const WCHAR *s = lp ? (const WCHAR *)lp : empty;
    int a = (int)wp, b = (int)lp;
    switch (msg) {
    case 0x0E: return w->len;                                           /* WM_GETTEXTLENGTH */
    case 0x0D: return copy_out((WCHAR *)lp, (int)wp, w->text, w->len);  /* WM_GETTEXT */
    case 0x0C: w->sel0 = 0; w->sel1 = w->len;                           /* WM_SETTEXT */
               replace_sel(w, s, u16len(s)); w->sel0 = w->sel1 = 0; return 1;
    case 0xC2: replace_sel(w, s, u16len(s)); return 0;                  /* EM_REPLACESEL */
    case 0x102: type_char(w, (WCHAR)wp); return 0;                      /* WM_CHAR */
    case 0xB1:                                                          /* EM_SETSEL */
        if (a == -1) w->sel0 = w->sel1;                                 /* collapse at the caret */
        else {
            if (b < 0 || b > w->len) b = w->len;
            a = clampi(a, 0, w->len);
            w->sel0 = a < b ? a : b;
            w->sel1 = a < b ? b : a;
        }
        dirty = 1;
        return 0;
    default: return 0;                       /* WM_PASTE, WM_KEYDOWN/UP, ... do nothing */
    }
}

/* ------------------------------------------------------------------ X display: the pointer */
static Display *dpy;                         /* used only under mu */
static Display *clip_dpy;                    /* used only by the clipboard thread */
static int dpy_tried;
static POINT cur;                            /* the remembered cursor position */
static int (*prev_xerr)(Display *, XErrorEvent *);

static int xerr(Display *d, XErrorEvent *e) {   /* our own X errors must not end the process */
    return d == dpy || d == clip_dpy ? 0 : prev_xerr ? prev_xerr(d, e) : 0;
}

static Display *xd(void) {
    if (!dpy_tried) {
        dpy_tried = 1;
        if (getenv("DISPLAY") && (dpy = XOpenDisplay(NULL)) != NULL) prev_xerr = XSetErrorHandler(xerr);
    }
    return dpy;
}

static int xpointer(int *x, int *y, unsigned *mask) {
    Window root, child;
    int wx, wy;
    return xd() && XQueryPointer(dpy, DefaultRootWindow(dpy), &root, &child, x, y, &wx, &wy, mask);
}

static void move_cursor(int x, int y) {
    cur = (POINT){ x, y };
    if (xd()) { XWarpPointer(dpy, None, DefaultRootWindow(dpy), 0, 0, 0, 0, x, y); XFlush(dpy); }
}

/* ------------------------------------------------------------------ X CLIPBOARD owner thread */
static struct {
    pthread_mutex_t m;
    pthread_cond_t c;
    int pipe[2], state;                      /* state: 0 not started, 1 running, -1 impossible */
    char *pending;                           /* UTF-8 text handed to the thread */
    unsigned req, done;
} cb = { PTHREAD_MUTEX_INITIALIZER, PTHREAD_COND_INITIALIZER, { -1, -1 }, 0, NULL, 0, 0 };

static void *clip_main(void *arg) {
    Display *d = arg;
    Window win = XCreateSimpleWindow(d, DefaultRootWindow(d), 0, 0, 1, 1, 0, 0, 0);
    Atom CLIP = XInternAtom(d, "CLIPBOARD", False), TARGETS = XInternAtom(d, "TARGETS", False);
    Atom UTF8 = XInternAtom(d, "UTF8_STRING", False), TEXT = XInternAtom(d, "TEXT", False);
    Atom targets[4] = { TARGETS, UTF8, XA_STRING, TEXT };
    char *text = NULL, c;                    /* what we offer while we own CLIPBOARD */
    for (int xfd = ConnectionNumber(d);;) {
        while (XPending(d)) {
            XEvent e;
            XNextEvent(d, &e);
            if (e.type == SelectionClear && e.xselectionclear.selection == CLIP) { free(text); text = NULL; }
            if (e.type != SelectionRequest) continue;
            XSelectionRequestEvent *q = &e.xselectionrequest;
            XSelectionEvent n = { .type = SelectionNotify, .display = d, .requestor = q->requestor,
                .selection = q->selection, .target = q->target, .property = None, .time = q->time };
            Atom prop = q->property != None ? q->property : q->target;
            int mine = text && q->selection == CLIP;                 /* else refuse: property None */
            if (mine && q->target == TARGETS)
                XChangeProperty(d, q->requestor, n.property = prop, XA_ATOM, 32, PropModeReplace,
                                (unsigned char *)targets, 4);
            else if (mine && (q->target == UTF8 || q->target == XA_STRING || q->target == TEXT))
                XChangeProperty(d, q->requestor, n.property = prop, q->target == TEXT ? UTF8 : q->target, 8,
                                PropModeReplace, (unsigned char *)text, strlen(text));
            XSendEvent(d, q->requestor, False, 0, (XEvent *)&n);     /* always answer */
            XFlush(d);
        }
        fd_set fs;
        FD_ZERO(&fs);
        FD_SET(xfd, &fs);
        FD_SET(cb.pipe[0], &fs);
        if (select((xfd > cb.pipe[0] ? xfd : cb.pipe[0]) + 1, &fs, NULL, NULL, NULL) <= 0 ||
            !FD_ISSET(cb.pipe[0], &fs) || read(cb.pipe[0], &c, 1) != 1)
            continue;
        pthread_mutex_lock(&cb.m);           /* a command: take over the pending text */
        char *t = cb.pending;
        unsigned r = cb.req;
        cb.pending = NULL;
        pthread_mutex_unlock(&cb.m);
        if (t) {
            free(text);
            text = t;
            XSetSelectionOwner(d, CLIP, win, CurrentTime);
            if (XGetSelectionOwner(d, CLIP) != win) { free(text); text = NULL; }   /* a round trip */
        }
        pthread_mutex_lock(&cb.m);
        cb.done = r;
        pthread_cond_broadcast(&cb.c);
        pthread_mutex_unlock(&cb.m);
    }
    return NULL;
}

/* put UTF-8 text (malloc'ed, taken over) on CLIPBOARD; returns once the thread owns it */
static void clip_set(char *t) {
    pthread_t th;
    if (cb.state == 0) {
        cb.state = -1;
        if (xd() && (clip_dpy = XOpenDisplay(NULL)) && pipe(cb.pipe) == 0 &&
            pthread_create(&th, NULL, clip_main, clip_dpy) == 0) {
            pthread_detach(th);
            cb.state = 1;
        }
    }
    if (cb.state != 1) { free(t); return; }
    pthread_mutex_lock(&cb.m);
    free(cb.pending);
    cb.pending = t;
    unsigned r = ++cb.req;
    struct timespec until;
    clock_gettime(CLOCK_REALTIME, &until);
    until.tv_sec += 3;
    if (write(cb.pipe[1], "c", 1) == 1)
        while ((int)(cb.done - r) < 0 && pthread_cond_timedwait(&cb.c, &cb.m, &until) == 0) {}
    pthread_mutex_unlock(&cb.m);
}

/* ------------------------------------------------------------------ keyboard and mouse input */
static unsigned char held[256];              /* keys and buttons held down by SendInput */

static int held_vk(int vk) {   /* VK_CONTROL also means either side */
    return held[vk & 255] || (vk == 0x11 && (held[0xA2] || held[0xA3]));
}

static void key_input(const KEYBDINPUT *k) {
    int up = k->dwFlags & 2, vk = k->wVk & 255;
    if (!(k->dwFlags & 4)) held[vk] = !up;   /* 4 = KEYEVENTF_UNICODE */
    Win *w = find(focus);                    /* keys go to the focus of the foreground window */
    if (up || !w || top_of(w)->h != fg) return;
    if (k->dwFlags & 4) { type_char(w, k->wScan == '\n' ? '\r' : k->wScan); return; }
    int ctrl = held_vk(0x11), c = w->sel1;
    if (vk == 0x0D) type_char(w, '\r');                                     /* VK_RETURN */
    else if (vk == 0x23) {                                                  /* VK_END: end of line, Ctrl: of text */
        if (ctrl) c = w->len;
        else while (c < w->len && w->text[c] != '\r' && w->text[c] != '\n') c++;
        w->sel0 = w->sel1 = c;
        dirty = 1;
    } else if (ctrl && vk == 'A') { w->sel0 = 0; w->sel1 = w->len; dirty = 1; }
    else if (ctrl && vk == 'C') { if (SMAX(w) > SMIN(w)) clip_set(u16to8(w->text + SMIN(w), SMAX(w) - SMIN(w))); }
    /* Ctrl+V, VK_ESCAPE and the rest: nothing */
}

static void mouse_input(const MOUSEINPUT *m) {   /* at the SetCursorPos position */
    if (m->dwFlags & 2) { held[1] = 1; click_at(cur.x, cur.y); }            /* LEFTDOWN */
    if (m->dwFlags & 4) held[1] = 0;                                        /* LEFTUP */
    /* RIGHTDOWN / RIGHTUP: no context menu exists */
}

/* ================================================================== user32 entry points */
/* one window's query: r = expr, or dflt when the handle is unknown */
#define QUERY(type, hw, dflt, expr) { ENTER; Win *w = FIND(hw); type r = w ? (type)(expr) : (dflt); LEAVE; return r; }

BOOL IsWindow(HWND h)                QUERY(BOOL, h, 0, 1)
BOOL IsWindowVisible(HWND h)         QUERY(BOOL, h, 0, visible(w))
BOOL IsWindowEnabled(HWND h)         QUERY(BOOL, h, 0, !w->disabled)
BOOL IsIconic(HWND h)                QUERY(BOOL, h, 0, w->minimized)
HWND GetParent(HWND h)               QUERY(HWND, h, 0, w->parent)
int GetWindowTextLengthW(HWND h)     QUERY(int, h, 0, w->len)
int GetWindowTextW(HWND h, WCHAR *buf, int n) QUERY(int, h, 0, copy_out(buf, n, w->text, w->len))
BOOL GetWindowRect(HWND h, RECT *rc) QUERY(BOOL, h, 0, rc ? (*rc = w->rc, 1) : 0)
BOOL ScreenToClient(HWND h, POINT *p) QUERY(BOOL, h, 0, p ? (p->x -= w->rc.left, p->y -= w->rc.top, 1) : 0)
BOOL InvalidateRect(HWND h, void *rc, BOOL erase) QUERY(BOOL, h, 0, 1)
BOOL UpdateWindow(HWND h)            QUERY(BOOL, h, 0, 1)
/* GA_PARENT 1; GA_ROOT 2 and GA_ROOTOWNER 3 give the top window */
HWND GetAncestor(HWND h, UINT how)   QUERY(HWND, h, 0, how == 1 ? w->parent : how == 2 || how == 3 ? top_of(w)->h : 0)
/* GWL_STYLE -16: WS_VISIBLE, WS_CHILD, WS_DISABLED; GWL_EXSTYLE -20 and the rest: 0 */
int GetWindowLong(HWND h, int idx)   QUERY(int, h, 0, idx != -16 ? 0 : (visible(w) ? 0x10000000 : 0) |
                                           (w->parent ? 0x40000000 : 0) | (w->disabled ? 0x08000000 : 0))
LRESULT SendMessageW(HWND h, UINT msg, WPARAM wp, LPARAM lp) QUERY(LRESULT, h, 0, message(w, msg, wp, lp))

LRESULT SendMessageTimeoutW(HWND h, UINT msg, WPARAM wp, LPARAM lp, UINT flags, UINT ms, intptr_t *result) {
    ENTER;
    Win *w = FIND(h);
    LRESULT r = w ? message(w, msg, wp, lp) : 0;
    LEAVE;
    if (result) *result = r;
    return w != NULL;
}

int GetClassNameW(HWND h, WCHAR *buf, int n) {
    ENTER;
    Win *w = FIND(h);
    int len, r = 0;
    if (w) { WCHAR *c = u8to16(w->cls, &len); r = copy_out(buf, n, c, len); free(c); }
    LEAVE;
    return r;
}

static BOOL enum_run(uintptr_t parent, int deep, ENUMPROC fn, LPARAM lp) {
    ENTER;
    uintptr_t *hs = malloc((NW + 1) * sizeof *hs);
    int n = (parent && !find(parent)) ? -1 : collect(parent, hs, 0, deep);
    LEAVE;
    BOOL r = n >= 0;
    for (int i = 0; i < n && r; i++)         /* callbacks run unlocked: they call back in */
        r = fn((HWND)hs[i], lp) != 0;
    free(hs);
    return r;
}

BOOL EnumWindows(ENUMPROC fn, LPARAM lp) { return enum_run(0, 0, fn, lp); }
BOOL EnumChildWindows(HWND parent, ENUMPROC fn, LPARAM lp) { return enum_run((uintptr_t)parent, parent != 0, fn, lp); }

/* GW_HWNDNEXT 2, GW_CHILD 5; GW_OWNER 4: none */
HWND GetWindow(HWND h, UINT cmd) {
    ENTER;
    Win *w = FIND(h);
    uintptr_t r = 0, *hs = malloc((NW + 1) * sizeof *hs);
    int n = w && (cmd == 2 || cmd == 5) ? collect(cmd == 5 ? w->h : w->parent, hs, 0, 0) : 0, i = 0;
    if (n && cmd == 5) r = hs[0];
    else if (n) {
        while (hs[i] != w->h) i++;
        r = i + 1 < n ? hs[i + 1] : 0;
    }
    free(hs);
    LEAVE;
    return (HWND)r;
}

HWND GetTopWindow(HWND h) {
    ENTER;
    uintptr_t r = 0;
    for (int i = 0; !h && i < NW && !r; i++)
        if (!W[i].parent) r = W[i].h;
    LEAVE;
    return h ? GetWindow(h, 5) : (HWND)r;
}

static DWORD pid_named(const char *name) {   /* a running process with that exact name... */
    char path[300], comm[64];
    DWORD p = 0;
    DIR *d = name[0] ? opendir("/proc") : NULL;
    for (struct dirent *e; d && !p && (e = readdir(d)); ) {
        snprintf(path, sizeof path, "/proc/%s/comm", e->d_name);
        FILE *f = e->d_name[0] >= '1' && e->d_name[0] <= '9' ? fopen(path, "r") : NULL;
        if (f && fgets(comm, sizeof comm, f) && (comm[strcspn(comm, "\n")] = 0, !strcmp(comm, name)))
            p = (DWORD)atoi(e->d_name);
        if (f) fclose(f);
    }
    if (d) closedir(d);
    if (p) return p;
    unsigned hash = 5381;                    /* ...or else a pid that is not running */
    for (const char *s = name; *s; s++) hash = hash * 33 + (unsigned char)*s;
    for (p = 4000000 + hash % 100000;; p++) {
        snprintf(path, sizeof path, "/proc/%u", p);
        if (access(path, F_OK) != 0) return p;
    }
}

DWORD GetWindowThreadProcessId(HWND h, DWORD *pid) {
    ENTER;
    Win *t = top_of(FIND(h));
    DWORD tid = tid_of(t);
    char name[64] = "";
    if (t) snprintf(name, sizeof name, "%s", t->proc);
    LEAVE;
    if (pid) *pid = t ? pid_named(name) : 0;
    return tid;
}

HWND WindowFromPoint(POINT p) {
    ENTER;
    Win *w = deepest(0, p.x, p.y);
    uintptr_t r = w ? w->h : 0;
    LEAVE;
    return (HWND)r;
}

/* p is in the parent's client coordinates; flags: CWP_SKIPINVISIBLE 1, CWP_SKIPDISABLED 2 */
HWND ChildWindowFromPointEx(HWND parent, POINT p, UINT flags) {
    ENTER;
    Win *w = FIND(parent);
    uintptr_t r = 0;
    int x = w ? p.x + w->rc.left : 0, y = w ? p.y + w->rc.top : 0;
    for (int i = 0; w && i < NW && !r; i++)
        if (W[i].parent == w->h && inside(W[i].rc, x, y) &&
            !(flags & 1 && W[i].hidden) && !(flags & 2 && W[i].disabled))
            r = W[i].h;
    if (w && !r && inside(w->rc, x, y)) r = w->h;
    LEAVE;
    return (HWND)r;
}

HWND GetForegroundWindow(void) { ENTER; uintptr_t r = find(fg) ? fg : 0; LEAVE; return (HWND)r; }

BOOL SetForegroundWindow(HWND h) {
    ENTER;
    Win *t = top_of(FIND(h));
    if (t) { fg = t->h; to_front(t); }
    LEAVE;
    return t != NULL;
}

BOOL BringWindowToTop(HWND h) { return SetForegroundWindow(h); }

/* SWP_NOSIZE 1, SWP_NOMOVE 2, SWP_NOZORDER 4, SWP_SHOWWINDOW 0x40, SWP_HIDEWINDOW 0x80;
 * x, y are screen coordinates for a top window, parent-client coordinates for a child */
BOOL SetWindowPos(HWND h, HWND after, int x, int y, int cx, int cy, UINT flags) {
    ENTER;
    Win *w = FIND(h), *p = w ? find(w->parent) : NULL;
    if (w) {
        if (!(flags & 2)) shift(w->h, (p ? p->rc.left : 0) + x - w->rc.left, (p ? p->rc.top : 0) + y - w->rc.top);
        if (!(flags & 1)) { w->rc.right = w->rc.left + cx; w->rc.bottom = w->rc.top + cy; }
        w->hidden = flags & 0x80 ? 1 : flags & 0x40 ? 0 : w->hidden;
        dirty = 1;
        if (!(flags & 4) && !p && (after == 0 || after == (HWND)-1)) to_front(w);   /* HWND_TOP(MOST) */
    }
    LEAVE;
    return w != NULL;
}

BOOL ShowWindow(HWND h, int cmd) {   /* returns whether it was visible before */
    ENTER;
    Win *w = FIND(h);
    BOOL was = w && !w->hidden;
    if (w) {
        w->hidden = cmd == 0;
        if (cmd == 2 || cmd == 6 || cmd == 7 || cmd == 11) w->minimized = 1;   /* the minimize commands */
        else if (cmd) w->minimized = 0;
        dirty = 1;
    }
    LEAVE;
    return was;
}

BOOL AttachThreadInput(DWORD a, DWORD b, BOOL attach) { return 1; }
BOOL SetProcessDPIAware(void) { return 1; }
HWND SetProcessDpiAwarenessContext(HWND ctx) { return (HWND)1; }
HWND GetThreadDpiAwarenessContext(void) { return (HWND)0x22; }
int GetAwarenessFromDpiAwarenessContext(HWND ctx) { return 2; }   /* per-monitor */

BOOL SetCursorPos(int x, int y) { ENTER; move_cursor(x, y); LEAVE; return 1; }

BOOL GetCursorPos(POINT *p) {   /* the real X pointer, so people and xdotool count */
    ENTER;
    int x, y;
    unsigned mask;
    if (p) *p = xpointer(&x, &y, &mask) ? (POINT){ x, y } : cur;
    LEAVE;
    return p != NULL;
}

short GetAsyncKeyState(int vk) {
    static int was_down;
    ENTER;
    int down = held_vk(vk & 255), x, y;
    unsigned mask;
    if (vk == 1 && xpointer(&x, &y, &mask)) {   /* VK_LBUTTON from X: a real click focuses too */
        int xdown = (mask & Button1Mask) != 0;
        if (xdown && !was_down) click_at(x, y);
        was_down = xdown;
        down |= xdown;
    }
    LEAVE;
    return down ? (short)0x8000 : 0;
}

UINT SendInput(UINT n, INPUT *in, int size) {
    if (!in || size != (int)sizeof(INPUT)) return 0;   /* Windows also fails on a wrong size */
    ENTER;
    for (UINT i = 0; i < n; i++)
        if (in[i].type == 0) mouse_input(&in[i].u.mi);
        else if (in[i].type == 1) key_input(&in[i].u.ki);
    LEAVE;
    return n;
}

BOOL GetGUIThreadInfo(DWORD tid, GUITHREADINFO *gi) {   /* tid 0 = the foreground thread */
    if (!gi || gi->cbSize != sizeof *gi) return 0;
    ENTER;
    Win *t = tid ? NULL : find(fg), *f = find(focus);
    for (int i = 0; tid && i < NW && !t; i++)
        if (!W[i].parent && tid_of(&W[i]) == tid) t = &W[i];
    if (t || !tid) memset((char *)gi + 4, 0, sizeof *gi - 4);
    if (t) gi->hwndActive = (HWND)t->h;
    if (t && f && top_of(f) == t) {
        gi->hwndFocus = gi->hwndCaret = (HWND)f->h;
        gi->flags = 1;                       /* GUI_CARETBLINKING */
        gi->rcCaret = (RECT){ 4, 4, 5, 20 };
    }
    LEAVE;
    return t || !tid;
}

/* ================================================================== kernel32, shcore */
DWORD GetCurrentThreadId(void) { return (DWORD)syscall(SYS_gettid); }
int SetProcessDpiAwareness(int value) { return 0; }

/* ================================================================== oleacc, ole32: not rebuilt */
#define E_FAIL ((int)0x80004005)
#define REGDB_E_CLASSNOTREG ((int)0x80040154)
int AccessibleObjectFromWindow(HWND h, DWORD id, void *riid, void **obj) { if (obj) *obj = NULL; return E_FAIL; }
int CoCreateInstance(void *clsid, void *outer, DWORD ctx, void *iid, void **obj) {
    if (obj) *obj = NULL;
    return REGDB_E_CLASSNOTREG;
}
int AccessibleObjectFromPoint(POINT p, void **acc, void *varChild) {
    if (acc) *acc = NULL;
    if (varChild) memset(varChild, 0, 24);   /* a VARIANT, VT_EMPTY */
    return E_FAIL;
}
