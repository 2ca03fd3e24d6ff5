/* Stand-in of Windows' mouse and keyboard (user32.dll, winmm.dll) for running WalkMode on Linux:
 * one cursor, the state of the 256 virtual keys and, while raw mouse input is registered, a queue
 * of raw mouse records. Built into user32.dll.so and winmm.dll.so, found by .NET's DllImport. */
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef struct { int32_t dx, dy; uint32_t mouseData, dwFlags, time; uintptr_t dwExtraInfo; } MOUSEINPUT;
typedef struct { uint16_t wVk, wScan; uint32_t dwFlags, time; uintptr_t dwExtraInfo; } KEYBDINPUT;
typedef struct { uint32_t type; union { MOUSEINPUT mi; KEYBDINPUT ki; } u; } INPUT;
typedef struct { int32_t x, y; } POINT;
typedef struct { uint16_t usUsagePage, usUsage; uint32_t dwFlags; void *hwndTarget; } RAWINPUTDEVICE;
typedef struct { uint32_t dwType, dwSize; void *hDevice; uintptr_t wParam; } RAWINPUTHEADER;
typedef struct { uint16_t usFlags; uint32_t ulButtons, ulRawButtons; int32_t lLastX, lLastY; uint32_t ulExtraInformation; } RAWMOUSE;
typedef struct { RAWINPUTHEADER header; union { RAWMOUSE mouse; uint8_t other[24]; } data; } RAWINPUT;

#define VK_RBUTTON 0x02
#define RIDEV_REMOVE 0x01
#define RECORD_SIZE ((sizeof(RAWINPUT) + 7) & ~(size_t)7)

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static POINT cursor;
static unsigned char down[256], pressed[256];
static int raw_registered;
static POINT *raw_queue;
static size_t raw_count, raw_capacity;

static void set_key(unsigned vk, int is_down)
{
    vk &= 0xFF;
    if (is_down && !down[vk]) pressed[vk] = 1;
    down[vk] = (unsigned char)is_down;
}

uint32_t SendInput(uint32_t count, const INPUT *inputs, int size)
{
    if (size != (int)sizeof(INPUT)) return 0;
    pthread_mutex_lock(&lock);
    for (uint32_t i = 0; i < count; i++) {
        const INPUT *in = &inputs[i];
        if (in->type == 1) {
            set_key(in->u.ki.wVk, !(in->u.ki.dwFlags & 0x0002));
            continue;
        }
        if (in->u.mi.dwFlags & 0x0001) {
            cursor.x += in->u.mi.dx;
            cursor.y += in->u.mi.dy;
            if (raw_registered) {
                if (raw_count == raw_capacity) {
                    raw_capacity = raw_capacity ? 2 * raw_capacity : 64;
                    raw_queue = realloc(raw_queue, raw_capacity * sizeof(POINT));
                }
                raw_queue[raw_count].x = in->u.mi.dx;
                raw_queue[raw_count++].y = in->u.mi.dy;
            }
        }
        if (in->u.mi.dwFlags & 0x0008) set_key(VK_RBUTTON, 1);
        if (in->u.mi.dwFlags & 0x0010) set_key(VK_RBUTTON, 0);
    }
    pthread_mutex_unlock(&lock);
    return count;
}

int SetCursorPos(int x, int y)
{
    pthread_mutex_lock(&lock);
    cursor.x = x;
    cursor.y = y;
    pthread_mutex_unlock(&lock);
    return 1;
}

int GetCursorPos(POINT *p)
{
    pthread_mutex_lock(&lock);
    *p = cursor;
    pthread_mutex_unlock(&lock);
    return 1;
}

/* Every window sits at the screen's origin, so client and screen coordinates agree. */
int ClientToScreen(void *hwnd, POINT *p)
{
    (void)hwnd;
    (void)p;
    return 1;
}

int16_t GetAsyncKeyState(int vk)
{
    pthread_mutex_lock(&lock);
    vk &= 0xFF;
    int16_t state = (int16_t)((down[vk] ? 0x8000 : 0) | pressed[vk]);
    pressed[vk] = 0;
    pthread_mutex_unlock(&lock);
    return state;
}

int RegisterRawInputDevices(const RAWINPUTDEVICE *devices, uint32_t count, uint32_t size)
{
    if (size != sizeof(RAWINPUTDEVICE)) return 0;
    pthread_mutex_lock(&lock);
    for (uint32_t i = 0; i < count; i++)
        if (devices[i].usUsagePage == 1 && devices[i].usUsage == 2) {
            raw_registered = !(devices[i].dwFlags & RIDEV_REMOVE);
            raw_count = 0;
        }
    pthread_mutex_unlock(&lock);
    return 1;
}

uint32_t GetRawInputBuffer(RAWINPUT *data, uint32_t *size, uint32_t header_size)
{
    if (header_size != sizeof(RAWINPUTHEADER)) return (uint32_t)-1;
    pthread_mutex_lock(&lock);
    uint32_t n = 0;
    if (!data)
        *size = (uint32_t)(raw_count * RECORD_SIZE);
    else {
        size_t fit = *size / RECORD_SIZE;
        n = (uint32_t)(raw_count < fit ? raw_count : fit);
        for (uint32_t i = 0; i < n; i++) {
            RAWINPUT *r = (RAWINPUT *)((char *)data + i * RECORD_SIZE);
            memset(r, 0, sizeof(RAWINPUT));
            r->header.dwSize = sizeof(RAWINPUT);
            r->data.mouse.lLastX = raw_queue[i].x;
            r->data.mouse.lLastY = raw_queue[i].y;
        }
        raw_count -= n;
        memmove(raw_queue, raw_queue + n, raw_count * sizeof(POINT));
    }
    pthread_mutex_unlock(&lock);
    return n;
}

int timeBeginPeriod(int ms) { (void)ms; return 0; }
int timeEndPeriod(int ms) { (void)ms; return 0; }
