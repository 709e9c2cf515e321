/*
 * Stand-in for user32, gdi32 and kernel32 on Linux, so that the program's P/Invoke calls run.
 * Not Windows: one message queue for the hotkey thread, one foreground window that only
 * SetForegroundWindow moves, window styles and regions kept and never drawn. No key ever
 * arrives; GetRawInputData reads a raw-input record from the address the handle holds, so a
 * test can hand one in. Built as libuser32.so, libgdi32.so and libkernel32.so by build.sh.
 */
#include <pthread.h>
#include <stdint.h>
#include <string.h>

typedef intptr_t (*wndproc_t)(intptr_t, uint32_t, intptr_t, intptr_t);

typedef struct { intptr_t hwnd; uint32_t message; intptr_t wParam, lParam; uint32_t time; int32_t x, y; } MSG;
typedef struct { uint32_t cbSize, style; wndproc_t proc; /* the rest is not read */ } WNDCLASSEXW;
typedef struct { uint32_t dwType, dwSize; intptr_t hDevice, wParam; } RAWINPUTHEADER;

#define WM_QUIT 0x0012
#define QUEUE 256
#define WINDOWS 64

static pthread_mutex_t gate = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t posted = PTHREAD_COND_INITIALIZER;
static MSG queue[QUEUE];
static int head, count;

static wndproc_t class_proc;
static struct { intptr_t hwnd; wndproc_t proc; intptr_t exstyle; intptr_t region; } windows[WINDOWS];
static int window_count;
static intptr_t next_handle = 0x2000;
static intptr_t foreground = 0x1F00;   /* the window that had focus before the program */

static int slot(intptr_t hwnd, int make) {
    for (int i = 0; i < window_count; i++) if (windows[i].hwnd == hwnd) return i;
    if (!make || window_count == WINDOWS) return -1;
    memset(&windows[window_count], 0, sizeof windows[0]);
    windows[window_count].hwnd = hwnd;
    return window_count++;
}

intptr_t GetModuleHandleW(const uint16_t *name) { (void)name; return 0x400000; }

uint16_t RegisterClassExW(const WNDCLASSEXW *wc) { class_proc = wc->proc; return 1; }

intptr_t CreateWindowExW(uint32_t ex, const uint16_t *cls, const uint16_t *name, uint32_t style, int x, int y, int w, int h,
                         intptr_t parent, intptr_t menu, intptr_t inst, intptr_t param) {
    pthread_mutex_lock(&gate);
    intptr_t hwnd = next_handle++;
    int i = slot(hwnd, 1);
    if (i >= 0) windows[i].proc = class_proc;
    pthread_mutex_unlock(&gate);
    return hwnd;
}

int RegisterRawInputDevices(const void *devices, uint32_t n, uint32_t size) { return devices && n > 0; }

uint32_t GetRawInputData(intptr_t raw, uint32_t command, void *data, uint32_t *size, uint32_t header_size) {
    if (!raw || !size) return (uint32_t)-1;
    const RAWINPUTHEADER *header = (const RAWINPUTHEADER *)raw;
    if (!data) { *size = header->dwSize; return 0; }
    if (*size < header->dwSize) return (uint32_t)-1;
    memcpy(data, header, header->dwSize);
    return header->dwSize;
}

int PostMessageW(intptr_t hwnd, uint32_t message, intptr_t w, intptr_t l) {
    pthread_mutex_lock(&gate);
    int ok = count < QUEUE;
    if (ok) {
        queue[(head + count++) % QUEUE] = (MSG){ hwnd, message, w, l, 0, 0, 0 };
        pthread_cond_signal(&posted);
    }
    pthread_mutex_unlock(&gate);
    return ok;
}

int GetMessageW(MSG *msg, intptr_t hwnd, uint32_t min, uint32_t max) {
    pthread_mutex_lock(&gate);
    while (count == 0) pthread_cond_wait(&posted, &gate);
    *msg = queue[head];
    head = (head + 1) % QUEUE;
    count--;
    pthread_mutex_unlock(&gate);
    return msg->message == WM_QUIT ? 0 : 1;
}

int TranslateMessage(const MSG *msg) { (void)msg; return 0; }

intptr_t DispatchMessageW(const MSG *msg) {
    pthread_mutex_lock(&gate);
    int i = slot(msg->hwnd, 0);
    wndproc_t proc = i >= 0 ? windows[i].proc : 0;
    pthread_mutex_unlock(&gate);
    return proc ? proc(msg->hwnd, msg->message, msg->wParam, msg->lParam) : 0;
}

intptr_t DefWindowProcW(intptr_t hwnd, uint32_t message, intptr_t w, intptr_t l) { return 0; }

int DestroyWindow(intptr_t hwnd) {
    pthread_mutex_lock(&gate);
    int i = slot(hwnd, 0);
    if (i >= 0) windows[i] = windows[--window_count];
    pthread_mutex_unlock(&gate);
    return i >= 0;
}

intptr_t GetForegroundWindow(void) { return foreground; }
int SetForegroundWindow(intptr_t hwnd) { if (!hwnd) return 0; foreground = hwnd; return 1; }

int GetWindowTextW(intptr_t hwnd, uint16_t *text, int max) {
    static const char title[] = "Stand-in window";
    int n = 0;
    if (!text || max <= 0) return 0;
    for (; title[n] && n < max - 1; n++) text[n] = (uint16_t)title[n];
    text[n] = 0;
    return n;
}

/* The keystrokes are taken and go nowhere: no window here reads keys. */
uint32_t SendInput(uint32_t n, const void *inputs, int size) { return inputs && size > 0 ? n : 0; }

intptr_t GetWindowLongPtrW(intptr_t hwnd, int index) {
    pthread_mutex_lock(&gate);
    int i = slot(hwnd, 0);
    intptr_t value = i >= 0 && index == -20 ? windows[i].exstyle : 0;
    pthread_mutex_unlock(&gate);
    return value;
}

intptr_t SetWindowLongPtrW(intptr_t hwnd, int index, intptr_t value) {
    pthread_mutex_lock(&gate);
    int i = slot(hwnd, 1);
    intptr_t old = 0;
    if (i >= 0 && index == -20) { old = windows[i].exstyle; windows[i].exstyle = value; }
    pthread_mutex_unlock(&gate);
    return old;
}

intptr_t CreateRectRgn(int left, int top, int right, int bottom) {
    pthread_mutex_lock(&gate);
    intptr_t region = next_handle++;
    pthread_mutex_unlock(&gate);
    return region;
}

int SetWindowRgn(intptr_t hwnd, intptr_t region, int redraw) {
    pthread_mutex_lock(&gate);
    int i = slot(hwnd, 1);
    if (i >= 0) windows[i].region = region;
    pthread_mutex_unlock(&gate);
    return i >= 0;
}
