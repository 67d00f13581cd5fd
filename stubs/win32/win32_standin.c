/*
 * Win32 stand-in: NOT Windows. A plain replacement for the user32 and kernel32 calls that the
 * program makes, so that it runs under Mono on Linux. Built as libuser32.so: Mono finds it on
 * LD_LIBRARY_PATH for "user32.dll", and through LD_PRELOAD for "kernel32.dll" (which Debian's
 * Mono maps to the process itself). It keeps one clipboard, the hotkeys, the low-level keyboard
 * hooks and a foreground window value; messages reach Mono's windows as the X11 ClientMessage
 * that Mono turns into a posted message. The rest of the desktop (other programs copying, keys
 * pressed, hotkeys held) is fed as one command a line through the FIFO named by
 * WIN32_STANDIN_INPUT. Every event is logged on standard error, starting "win32-standin: ".
 */
#define _GNU_SOURCE
#include <X11/Xlib.h>
#include <dlfcn.h>
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

typedef int BOOL;
typedef uint32_t UINT;
typedef uint32_t DWORD;
typedef uint16_t WORD;
typedef uint16_t WCHAR;
typedef uintptr_t HWND;
typedef uintptr_t WPARAM;
typedef intptr_t LPARAM;
typedef intptr_t LRESULT;
typedef void *HANDLE;
typedef LRESULT (*HOOKPROC)(int code, WPARAM wParam, LPARAM lParam);
typedef struct { int32_t x, y; } POINT;
typedef struct { DWORD vkCode, scanCode, flags, time; uintptr_t dwExtraInfo; } KBDLLHOOKSTRUCT;
typedef struct { int32_t dx, dy; DWORD mouseData, dwFlags, time; uintptr_t dwExtraInfo; } MOUSEINPUT;
typedef struct { WORD wVk, wScan; DWORD dwFlags, time; uintptr_t dwExtraInfo; } KEYBDINPUT;
typedef struct { DWORD type; union { MOUSEINPUT mi; KEYBDINPUT ki; } u; } INPUT;

#define CF_UNICODETEXT 13
#define CF_DIB 8
#define CF_HDROP 15
#define GMEM_ZEROINIT 0x0040
#define WM_KEYDOWN 0x0100
#define WM_KEYUP 0x0101
#define WM_SYSKEYDOWN 0x0104
#define WM_SYSKEYUP 0x0105
#define WM_HOTKEY 0x0312
#define WM_CLIPBOARDUPDATE 0x031D
#define WH_KEYBOARD_LL 13
#define LLKHF_ALTDOWN 0x20
#define LLKHF_UP 0x80
#define INPUT_KEYBOARD 1
#define KEYEVENTF_KEYUP 0x0002
#define VK_CONTROL 0x11
#define VK_MENU 0x12
#define VK_LCONTROL 0xA2
#define VK_RCONTROL 0xA3
#define VK_LMENU 0xA4
#define VK_RMENU 0xA5
#define GA_PARENT 1
#define MAX_ENTRIES 64

static pthread_mutex_t state_lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_mutex_t x_lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_once_t input_once = PTHREAD_ONCE_INIT;

static void say(const char *format, ...)
{
    va_list args;
    char line[4096];
    va_start(args, format);
    vsnprintf(line, sizeof line, format, args);
    va_end(args);
    fprintf(stderr, "win32-standin: %s\n", line);
    fflush(stderr);
}

/* ---- text helpers ---- */

static size_t wide_length(const WCHAR *text)
{
    size_t length = 0;
    while (text && text[length]) length++;
    return length;
}

/* UTF-8 to NUL-terminated UTF-16; *count gets the units written, the NUL not counted. */
static WCHAR *utf8_to_wide(const char *text, size_t *count)
{
    size_t length = strlen(text), n = 0;
    WCHAR *out = calloc(length * 2 + 1, sizeof(WCHAR));
    const unsigned char *s = (const unsigned char *)text;
    while (*s) {
        uint32_t c = *s++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        while (more-- > 0 && (*s & 0xC0) == 0x80) c = (c << 6) | (*s++ & 0x3F);
        if (c >= 0x10000) {
            c -= 0x10000;
            out[n++] = (WCHAR)(0xD800 | (c >> 10));
            out[n++] = (WCHAR)(0xDC00 | (c & 0x3FF));
        } else {
            out[n++] = (WCHAR)c;
        }
    }
    if (count) *count = n;
    return out;
}

static char *wide_to_utf8(const WCHAR *text, size_t length)
{
    char *out = malloc(length * 3 + 1), *p = out;
    for (size_t i = 0; i < length; i++) {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < length) c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        if (c < 0x80) *p++ = (char)c;
        else if (c < 0x800) { *p++ = (char)(0xC0 | (c >> 6)); *p++ = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { *p++ = (char)(0xE0 | (c >> 12)); *p++ = (char)(0x80 | ((c >> 6) & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
        else { *p++ = (char)(0xF0 | (c >> 18)); *p++ = (char)(0x80 | ((c >> 12) & 0x3F)); *p++ = (char)(0x80 | ((c >> 6) & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
    }
    *p = 0;
    return out;
}

static int wide_equal_nocase(const WCHAR *a, const WCHAR *b)
{
    for (;; a++, b++) {
        WCHAR x = (*a >= 'A' && *a <= 'Z') ? *a + 32 : *a;
        WCHAR y = (*b >= 'A' && *b <= 'Z') ? *b + 32 : *b;
        if (x != y) return 0;
        if (!x) return 1;
    }
}

/* ---- kernel32: HGLOBAL memory and modules ---- */

#define GMEM_MAGIC 0x474D454Du
typedef struct { uint32_t magic; int locks; size_t size; unsigned char *data; } GlobalBlock;

static GlobalBlock *block_of(HANDLE handle)
{
    GlobalBlock *block = handle;
    return block && block->magic == GMEM_MAGIC ? block : NULL;
}

HANDLE GlobalAlloc(UINT flags, size_t bytes)
{
    GlobalBlock *block = calloc(1, sizeof *block);
    if (!block) return NULL;
    block->data = (flags & GMEM_ZEROINIT) ? calloc(bytes ? bytes : 1, 1) : malloc(bytes ? bytes : 1);
    if (!block->data) { free(block); return NULL; }
    block->magic = GMEM_MAGIC;
    block->size = bytes;
    return block;
}

void *GlobalLock(HANDLE handle)
{
    GlobalBlock *block = block_of(handle);
    if (!block) return NULL;
    block->locks++;
    return block->data;
}

BOOL GlobalUnlock(HANDLE handle)
{
    GlobalBlock *block = block_of(handle);
    if (!block || block->locks == 0) return 0;
    return --block->locks > 0;
}

size_t GlobalSize(HANDLE handle)
{
    GlobalBlock *block = block_of(handle);
    return block ? block->size : 0;
}

HANDLE GlobalFree(HANDLE handle)
{
    GlobalBlock *block = block_of(handle);
    if (!block) return handle;
    block->magic = 0;
    free(block->data);
    free(block);
    return NULL;
}

HANDLE GetModuleHandleW(const WCHAR *name)
{
    if (!name) return dlopen(NULL, RTLD_LAZY);
    char *path = wide_to_utf8(name, wide_length(name));
    HANDLE module = dlopen(path, RTLD_LAZY | RTLD_NOLOAD);
    free(path);
    return module;
}

/* ---- posting messages to Mono's windows ---- */

static Display *display;
static Atom post_message_atom;

static int open_display(void)
{
    if (!display) {
        display = XOpenDisplay(NULL);
        if (display) post_message_atom = XInternAtom(display, "_SWF_PostMessageAtom", False);
    }
    return display != NULL;
}

static void post_message(HWND hwnd, UINT message, WPARAM wParam, LPARAM lParam)
{
    pthread_mutex_lock(&x_lock);
    if (open_display()) {
        XEvent event;
        memset(&event, 0, sizeof event);
        event.xclient.type = ClientMessage;
        event.xclient.display = display;
        event.xclient.window = (Window)hwnd;
        event.xclient.message_type = post_message_atom;
        event.xclient.format = 32;
        event.xclient.data.l[0] = (long)hwnd;
        event.xclient.data.l[1] = (long)message;
        event.xclient.data.l[2] = (long)wParam;
        event.xclient.data.l[3] = (long)lParam;
        XSendEvent(display, (Window)hwnd, False, 0, &event);
        XFlush(display);
    }
    pthread_mutex_unlock(&x_lock);
}

/* ---- the desktop's input thread ---- */

static void *input_thread(void *unused);

static void start_input(void)
{
    const char *path = getenv("WIN32_STANDIN_INPUT");
    pthread_t thread;
    if (!path || !*path) return;
    if (mkfifo(path, 0600) != 0 && errno != EEXIST) {
        say("cannot create input FIFO %s: %s", path, strerror(errno));
        return;
    }
    if (pthread_create(&thread, NULL, input_thread, NULL) == 0) {
        pthread_detach(thread);
        say("reading input from %s", path);
    }
}

static void ensure_input(void)
{
    pthread_once(&input_once, start_input);
}

/* ---- user32: clipboard ---- */

typedef struct { UINT format; HANDLE handle; } ClipEntry;
static ClipEntry clip[MAX_ENTRIES];
static int clip_count;
static int clip_is_open;
static int clip_changed;
static pthread_t clip_thread;
static WCHAR *format_names[MAX_ENTRIES];
static int format_name_count;
static HWND listeners[MAX_ENTRIES];
static int listener_count;

static const char *standard_format_name(UINT format)
{
    static const char *names[] = { "", "CF_TEXT", "CF_BITMAP", "CF_METAFILEPICT", "CF_SYLK", "CF_DIF",
        "CF_TIFF", "CF_OEMTEXT", "CF_DIB", "CF_PALETTE", "CF_PENDATA", "CF_RIFF", "CF_WAVE",
        "CF_UNICODETEXT", "CF_ENHMETAFILE", "CF_HDROP", "CF_LOCALE", "CF_DIBV5" };
    return format < sizeof names / sizeof names[0] ? names[format] : "";
}

/* The format's name for the log; the caller frees it. */
static char *format_label(UINT format)
{
    if (format >= 0xC000 && format < 0xC000u + (UINT)format_name_count) {
        const WCHAR *name = format_names[format - 0xC000];
        return wide_to_utf8(name, wide_length(name));
    }
    return strdup(standard_format_name(format));
}

BOOL OpenClipboard(HWND owner)
{
    (void)owner;
    ensure_input();
    pthread_mutex_lock(&state_lock);
    BOOL opened = !clip_is_open || pthread_equal(clip_thread, pthread_self());
    if (opened) {
        clip_is_open = 1;
        clip_thread = pthread_self();
    }
    pthread_mutex_unlock(&state_lock);
    return opened;
}

BOOL EmptyClipboard(void)
{
    pthread_mutex_lock(&state_lock);
    BOOL done = clip_is_open && pthread_equal(clip_thread, pthread_self());
    if (done) {
        for (int i = 0; i < clip_count; i++) GlobalFree(clip[i].handle);
        clip_count = 0;
        clip_changed = 1;
    }
    pthread_mutex_unlock(&state_lock);
    return done;
}

HANDLE SetClipboardData(UINT format, HANDLE handle)
{
    pthread_mutex_lock(&state_lock);
    HANDLE result = NULL;
    if (clip_is_open && pthread_equal(clip_thread, pthread_self()) && format != 0) {
        int i = 0;
        while (i < clip_count && clip[i].format != format) i++;
        if (i < clip_count) GlobalFree(clip[i].handle);
        else if (clip_count < MAX_ENTRIES) clip_count++;
        if (i < clip_count) {
            clip[i].format = format;
            clip[i].handle = handle;
            clip_changed = 1;
            result = handle;
            char *label = format_label(format);
            say("clipboard set: format %u %s, %zu bytes", format, label, GlobalSize(handle));
            free(label);
        }
    }
    pthread_mutex_unlock(&state_lock);
    return result;
}

HANDLE GetClipboardData(UINT format)
{
    pthread_mutex_lock(&state_lock);
    HANDLE handle = NULL;
    if (clip_is_open && pthread_equal(clip_thread, pthread_self())) {
        for (int i = 0; i < clip_count; i++)
            if (clip[i].format == format) handle = clip[i].handle;
    }
    pthread_mutex_unlock(&state_lock);
    return handle;
}

UINT EnumClipboardFormats(UINT format)
{
    pthread_mutex_lock(&state_lock);
    UINT next = 0;
    if (clip_is_open && pthread_equal(clip_thread, pthread_self())) {
        int i = 0;
        if (format != 0) {
            while (i < clip_count && clip[i].format != format) i++;
            i++;
        }
        if (i < clip_count) next = clip[i].format;
    }
    pthread_mutex_unlock(&state_lock);
    return next;
}

BOOL CloseClipboard(void)
{
    HWND notify[MAX_ENTRIES];
    int notify_count = 0;
    pthread_mutex_lock(&state_lock);
    BOOL closed = clip_is_open && pthread_equal(clip_thread, pthread_self());
    if (closed) {
        clip_is_open = 0;
        if (clip_changed) {
            clip_changed = 0;
            notify_count = listener_count;
            memcpy(notify, listeners, sizeof(HWND) * (size_t)listener_count);
        }
    }
    pthread_mutex_unlock(&state_lock);
    for (int i = 0; i < notify_count; i++) post_message(notify[i], WM_CLIPBOARDUPDATE, 0, 0);
    return closed;
}

UINT RegisterClipboardFormatW(const WCHAR *name)
{
    UINT format = 0;
    if (!name || !*name) return 0;
    pthread_mutex_lock(&state_lock);
    for (int i = 0; i < format_name_count && !format; i++)
        if (wide_equal_nocase(format_names[i], name)) format = 0xC000u + (UINT)i;
    if (!format && format_name_count < MAX_ENTRIES) {
        size_t length = wide_length(name);
        format_names[format_name_count] = memcpy(calloc(length + 1, sizeof(WCHAR)), name, length * sizeof(WCHAR));
        format = 0xC000u + (UINT)format_name_count++;
    }
    pthread_mutex_unlock(&state_lock);
    return format;
}

int GetClipboardFormatNameW(UINT format, WCHAR *buffer, int capacity)
{
    int copied = 0;
    pthread_mutex_lock(&state_lock);
    if (format >= 0xC000 && format < 0xC000u + (UINT)format_name_count && capacity > 0) {
        const WCHAR *name = format_names[format - 0xC000];
        while (name[copied] && copied < capacity - 1) { buffer[copied] = name[copied]; copied++; }
        buffer[copied] = 0;
    }
    pthread_mutex_unlock(&state_lock);
    return copied;
}

BOOL AddClipboardFormatListener(HWND hwnd)
{
    ensure_input();
    pthread_mutex_lock(&state_lock);
    BOOL added = listener_count < MAX_ENTRIES;
    for (int i = 0; i < listener_count; i++) if (listeners[i] == hwnd) added = 0;
    if (added) listeners[listener_count++] = hwnd;
    pthread_mutex_unlock(&state_lock);
    if (added) say("clipboard listener added: window 0x%lx", (unsigned long)hwnd);
    return added;
}

BOOL RemoveClipboardFormatListener(HWND hwnd)
{
    BOOL removed = 0;
    pthread_mutex_lock(&state_lock);
    for (int i = 0; i < listener_count; i++) {
        if (listeners[i] == hwnd) {
            listeners[i] = listeners[--listener_count];
            removed = 1;
            break;
        }
    }
    pthread_mutex_unlock(&state_lock);
    if (removed) say("clipboard listener removed: window 0x%lx", (unsigned long)hwnd);
    return removed;
}

/* ---- user32: hotkeys ---- */

typedef struct { HWND hwnd; int id; UINT modifiers; UINT vk; int is_held_by_other; } Hotkey;
static Hotkey hotkeys[MAX_ENTRIES * 2];
static int hotkey_count;

static int find_hotkey(UINT modifiers, UINT vk)
{
    for (int i = 0; i < hotkey_count; i++)
        if (hotkeys[i].modifiers == (modifiers & 0xF) && hotkeys[i].vk == vk) return i;
    return -1;
}

BOOL RegisterHotKey(HWND hwnd, int id, UINT modifiers, UINT vk)
{
    ensure_input();
    pthread_mutex_lock(&state_lock);
    int taken = find_hotkey(modifiers, vk) >= 0 || hotkey_count >= MAX_ENTRIES * 2;
    for (int i = 0; i < hotkey_count; i++)
        if (!hotkeys[i].is_held_by_other && hotkeys[i].hwnd == hwnd && hotkeys[i].id == id) taken = 1;
    if (!taken) hotkeys[hotkey_count++] = (Hotkey){ hwnd, id, modifiers & 0xF, vk, 0 };
    pthread_mutex_unlock(&state_lock);
    say("hotkey %s: id %d, modifiers 0x%x, key 0x%x", taken ? "refused" : "registered", id, modifiers & 0xF, vk);
    return !taken;
}

BOOL UnregisterHotKey(HWND hwnd, int id)
{
    BOOL removed = 0;
    UINT modifiers = 0, vk = 0;
    pthread_mutex_lock(&state_lock);
    for (int i = 0; i < hotkey_count; i++) {
        if (!hotkeys[i].is_held_by_other && hotkeys[i].hwnd == hwnd && hotkeys[i].id == id) {
            modifiers = hotkeys[i].modifiers;
            vk = hotkeys[i].vk;
            hotkeys[i] = hotkeys[--hotkey_count];
            removed = 1;
            break;
        }
    }
    pthread_mutex_unlock(&state_lock);
    if (removed) say("hotkey unregistered: id %d, modifiers 0x%x, key 0x%x", id, modifiers, vk);
    return removed;
}

/* ---- user32: low-level keyboard hooks and input ---- */

typedef struct { uintptr_t handle; HOOKPROC proc; } Hook;
static Hook hooks[MAX_ENTRIES];
static int hook_count;
static uintptr_t next_hook_handle = 0x1000;
static unsigned char keys_held[256];
static unsigned char keys_sent[256];
static HWND foreground_window;

HANDLE SetWindowsHookExW(int id, HOOKPROC proc, HANDLE module, DWORD thread_id)
{
    (void)module;
    (void)thread_id;
    ensure_input();
    if (id != WH_KEYBOARD_LL || !proc) return NULL;
    pthread_mutex_lock(&state_lock);
    uintptr_t handle = 0;
    if (hook_count < MAX_ENTRIES) {
        /* The newest hook is called first. */
        memmove(&hooks[1], &hooks[0], sizeof(Hook) * (size_t)hook_count++);
        hooks[0] = (Hook){ handle = next_hook_handle++, proc };
    }
    pthread_mutex_unlock(&state_lock);
    if (handle) say("keyboard hook set: 0x%lx", (unsigned long)handle);
    return (HANDLE)handle;
}

BOOL UnhookWindowsHookEx(HANDLE hook)
{
    BOOL removed = 0;
    pthread_mutex_lock(&state_lock);
    for (int i = 0; i < hook_count && !removed; i++) {
        if (hooks[i].handle == (uintptr_t)hook) {
            memmove(&hooks[i], &hooks[i + 1], sizeof(Hook) * (size_t)(hook_count - i - 1));
            hook_count--;
            removed = 1;
        }
    }
    pthread_mutex_unlock(&state_lock);
    if (removed) say("keyboard hook removed: 0x%lx", (unsigned long)(uintptr_t)hook);
    return removed;
}

/* Calls the hook after `after` in the chain (the first one when `after` is 0). */
static LRESULT call_hook_after(uintptr_t after, int code, WPARAM wParam, LPARAM lParam)
{
    HOOKPROC proc = NULL;
    pthread_mutex_lock(&state_lock);
    int i = 0;
    if (after) {
        while (i < hook_count && hooks[i].handle != after) i++;
        i++;
    }
    if (i < hook_count) proc = hooks[i].proc;
    pthread_mutex_unlock(&state_lock);
    return proc ? proc(code, wParam, lParam) : 0;
}

LRESULT CallNextHookEx(HANDLE hook, int code, WPARAM wParam, LPARAM lParam)
{
    return hook ? call_hook_after((uintptr_t)hook, code, wParam, lParam) : 0;
}

static int is_held(const unsigned char *state, int generic, int left, int right)
{
    return state[generic] || state[left] || state[right];
}

static void log_paste(void)
{
    char *text = NULL;
    pthread_mutex_lock(&state_lock);
    for (int i = 0; i < clip_count; i++) {
        GlobalBlock *block = block_of(clip[i].handle);
        if (clip[i].format == CF_UNICODETEXT && block) {
            size_t length = block->size / sizeof(WCHAR), n = 0;
            while (n < length && ((WCHAR *)block->data)[n]) n++;
            text = wide_to_utf8((WCHAR *)block->data, n);
        }
    }
    int formats = clip_count;
    pthread_mutex_unlock(&state_lock);
    if (text) say("pasted into window 0x%lx: \"%s\"", (unsigned long)foreground_window, text);
    else say("pasted into window 0x%lx: no text on the clipboard (%d formats)", (unsigned long)foreground_window, formats);
    free(text);
}

UINT SendInput(UINT count, INPUT *inputs, int size)
{
    ensure_input();
    if (size != (int)sizeof(INPUT)) return 0;
    for (UINT i = 0; i < count; i++) {
        if (inputs[i].type != INPUT_KEYBOARD) continue;
        WORD vk = inputs[i].u.ki.wVk;
        int is_up = (inputs[i].u.ki.dwFlags & KEYEVENTF_KEYUP) != 0;
        keys_sent[vk & 0xFF] = !is_up;
        say("key sent: %s 0x%02X", is_up ? "up" : "down", vk);
        /* Keys sent are not fed back to the hooks; the foreground program receives them. */
        int ctrl = is_held(keys_sent, VK_CONTROL, VK_LCONTROL, VK_RCONTROL) ||
                   is_held(keys_held, VK_CONTROL, VK_LCONTROL, VK_RCONTROL);
        if (!is_up && vk == 'V' && ctrl) log_paste();
    }
    return count;
}

HWND GetForegroundWindow(void)
{
    return foreground_window;
}

BOOL SetForegroundWindow(HWND hwnd)
{
    if (!hwnd) return 0;
    if (hwnd != foreground_window) say("foreground window: 0x%lx", (unsigned long)hwnd);
    foreground_window = hwnd;
    return 1;
}

/* ---- user32: the X11 window tree ---- */

HWND WindowFromPoint(POINT point)
{
    Window found = 0;
    pthread_mutex_lock(&x_lock);
    if (open_display()) {
        Window root = DefaultRootWindow(display), current = root, child = 0;
        int x, y;
        while (XTranslateCoordinates(display, root, current, point.x, point.y, &x, &y, &child) && child)
            current = child;
        found = current == root ? 0 : current;
    }
    pthread_mutex_unlock(&x_lock);
    return found;
}

static HWND parent_of(HWND hwnd)
{
    Window root = 0, parent = 0, *children = NULL;
    unsigned int count = 0;
    if (!hwnd || !XQueryTree(display, (Window)hwnd, &root, &parent, &children, &count)) return 0;
    if (children) XFree(children);
    return parent == root ? 0 : parent;
}

HWND GetParent(HWND hwnd)
{
    pthread_mutex_lock(&x_lock);
    HWND parent = open_display() ? parent_of(hwnd) : 0;
    pthread_mutex_unlock(&x_lock);
    return parent;
}

HWND GetAncestor(HWND hwnd, UINT flags)
{
    HWND result = 0;
    pthread_mutex_lock(&x_lock);
    if (open_display() && hwnd) {
        result = hwnd;
        if (flags == GA_PARENT) result = parent_of(hwnd);
        else for (HWND parent; (parent = parent_of(result)) != 0;) result = parent;
    }
    pthread_mutex_unlock(&x_lock);
    return result;
}

/* ---- the rest of the desktop, fed through the FIFO ---- */

/* Another program takes the clipboard and sets one format, as a copy does. */
static void desktop_copy(UINT format, const void *data, size_t size)
{
    while (!OpenClipboard(0)) usleep(10000);
    EmptyClipboard();
    HANDLE handle = GlobalAlloc(GMEM_ZEROINIT, size);
    memcpy(GlobalLock(handle), data, size);
    GlobalUnlock(handle);
    SetClipboardData(format, handle);
    CloseClipboard();
}

static void copy_files(char *list)
{
    size_t total = 0, capacity = strlen(list) * 2 + 4;
    WCHAR *paths = calloc(capacity, sizeof(WCHAR));
    for (char *path = strtok(list, "|"); path; path = strtok(NULL, "|")) {
        size_t n;
        WCHAR *wide = utf8_to_wide(path, &n);
        memcpy(paths + total, wide, (n + 1) * sizeof(WCHAR));
        total += n + 1;
        free(wide);
    }
    total++; /* the list ends in an empty string */
    /* DROPFILES: pFiles, pt.x, pt.y, fNC, fWide. */
    size_t size = 20 + total * sizeof(WCHAR);
    unsigned char *drop = calloc(size, 1);
    uint32_t header[5] = { 20, 0, 0, 0, 1 };
    memcpy(drop, header, sizeof header);
    memcpy(drop + 20, paths, total * sizeof(WCHAR));
    desktop_copy(CF_HDROP, drop, size);
    free(drop);
    free(paths);
}

static void copy_image(const char *path)
{
    FILE *file = fopen(path, "rb");
    if (!file) { say("copy-image: cannot read %s", path); return; }
    fseek(file, 0, SEEK_END);
    long size = ftell(file);
    fseek(file, 0, SEEK_SET);
    unsigned char *bytes = malloc((size_t)(size > 0 ? size : 1));
    size_t read = fread(bytes, 1, (size_t)(size > 0 ? size : 0), file);
    fclose(file);
    /* A .bmp file is a 14-byte BITMAPFILEHEADER followed by the packed DIB. */
    if (read <= 14 || bytes[0] != 'B' || bytes[1] != 'M') say("copy-image: %s is not a BMP file", path);
    else desktop_copy(CF_DIB, bytes + 14, read - 14);
    free(bytes);
}

static void press_key(UINT vk, int is_up)
{
    int alt = is_held(keys_held, VK_MENU, VK_LMENU, VK_RMENU);
    if (!is_up) keys_held[vk & 0xFF] = 1;
    alt = alt || is_held(keys_held, VK_MENU, VK_LMENU, VK_RMENU);
    KBDLLHOOKSTRUCT data = { vk, 0, (is_up ? LLKHF_UP : 0) | (alt ? LLKHF_ALTDOWN : 0), 0, 0 };
    WPARAM message = alt ? (is_up ? WM_SYSKEYUP : WM_SYSKEYDOWN) : (is_up ? WM_KEYUP : WM_KEYDOWN);
    LRESULT result = call_hook_after(0, 0, message, (LPARAM)&data);
    if (is_up) keys_held[vk & 0xFF] = 0;
    say("%s 0x%02X: %s", is_up ? "key-up" : "key-down", vk, result ? "swallowed by a hook" : "passed on");
}

static void press_hotkey(UINT modifiers, UINT vk)
{
    pthread_mutex_lock(&state_lock);
    int i = find_hotkey(modifiers, vk);
    Hotkey hotkey = i >= 0 ? hotkeys[i] : (Hotkey){ 0 };
    pthread_mutex_unlock(&state_lock);
    if (i < 0 || hotkey.is_held_by_other) {
        say("hotkey 0x%x 0x%x: %s", modifiers, vk, i < 0 ? "nothing is registered for it" : "held by another program");
        return;
    }
    say("hotkey 0x%x 0x%x: WM_HOTKEY id %d to window 0x%lx", modifiers, vk, hotkey.id, (unsigned long)hotkey.hwnd);
    post_message(hotkey.hwnd, WM_HOTKEY, (WPARAM)hotkey.id, (LPARAM)((vk << 16) | (modifiers & 0xF)));
}

static void hold_hotkey(UINT modifiers, UINT vk)
{
    pthread_mutex_lock(&state_lock);
    if (hotkey_count < MAX_ENTRIES * 2) hotkeys[hotkey_count++] = (Hotkey){ 0, 0, modifiers & 0xF, vk, 1 };
    pthread_mutex_unlock(&state_lock);
    say("hotkey 0x%x 0x%x is now held by another program", modifiers & 0xF, vk);
}

static void print_clipboard(void)
{
    pthread_mutex_lock(&state_lock);
    say("clipboard holds %d format(s)", clip_count);
    for (int i = 0; i < clip_count; i++) {
        GlobalBlock *block = block_of(clip[i].handle);
        char *label = format_label(clip[i].format);
        say("  format %u %s: %zu bytes", clip[i].format, label, block ? block->size : 0);
        if (block && clip[i].format == CF_UNICODETEXT) {
            size_t length = block->size / sizeof(WCHAR), n = 0;
            while (n < length && ((WCHAR *)block->data)[n]) n++;
            char *text = wide_to_utf8((WCHAR *)block->data, n);
            say("  text: \"%s\"", text);
            free(text);
        }
        if (block && clip[i].format == CF_HDROP && block->size > 20) {
            const WCHAR *path = (const WCHAR *)(block->data + *(uint32_t *)block->data);
            const WCHAR *end = (const WCHAR *)(block->data + block->size);
            while (path < end && *path) {
                size_t n = 0;
                while (path + n < end && path[n]) n++;
                char *text = wide_to_utf8(path, n);
                say("  file: %s", text);
                free(text);
                path += n + 1;
            }
        }
        free(label);
    }
    pthread_mutex_unlock(&state_lock);
}

static void run_command(char *line)
{
    char *argument = strchr(line, ' ');
    if (argument) *argument++ = 0;
    else argument = line + strlen(line);
    UINT first = (UINT)strtoul(argument, NULL, 0);
    char *second_text = strchr(argument, ' ');
    UINT second = second_text ? (UINT)strtoul(second_text, NULL, 0) : 0;

    if (!strcmp(line, "copy-text")) {
        size_t n;
        WCHAR *text = utf8_to_wide(argument, &n);
        say("another program copies text: \"%s\"", argument);
        desktop_copy(CF_UNICODETEXT, text, (n + 1) * sizeof(WCHAR));
        free(text);
    } else if (!strcmp(line, "copy-files")) {
        say("another program copies files: %s", argument);
        copy_files(argument);
    } else if (!strcmp(line, "copy-image")) {
        say("another program copies the image %s", argument);
        copy_image(argument);
    } else if (!strcmp(line, "key-down") || !strcmp(line, "key-up")) {
        press_key(first, line[4] == 'u');
    } else if (!strcmp(line, "hotkey")) {
        press_hotkey(first, second);
    } else if (!strcmp(line, "hold-hotkey")) {
        hold_hotkey(first, second);
    } else if (!strcmp(line, "print-clipboard")) {
        print_clipboard();
    } else if (*line) {
        say("unknown command: %s", line);
    }
}

static void *input_thread(void *unused)
{
    (void)unused;
    /* Opened for reading and writing, so the FIFO never reports end of file between writers. */
    int fd = open(getenv("WIN32_STANDIN_INPUT"), O_RDWR);
    FILE *input = fd >= 0 ? fdopen(fd, "r") : NULL;
    char line[8192];
    if (!input) {
        say("cannot open the input FIFO: %s", strerror(errno));
        return NULL;
    }
    while (fgets(line, sizeof line, input)) {
        line[strcspn(line, "\r\n")] = 0;
        run_command(line);
    }
    return NULL;
}
