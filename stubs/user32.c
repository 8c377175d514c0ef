/* Stand-in for the user32.dll calls of BuyaDesk, built as libuser32.so beside the exe off
 * Windows, where Mono looks for "user32.dll" under that name. There is no Windows desktop here:
 * no window is iconic or found under a point, no message is answered, no injected input arrives
 * back as a window message, and the desktop itself counts as the foreground window. SendInput
 * takes each input and records it on standard error, one line each, so a run shows what reached
 * the host. */
#include <stdint.h>
#include <stdio.h>

typedef struct { int32_t dx, dy; uint32_t data, flags, time; uintptr_t extra; } mouse_input;
typedef struct { uint16_t vk, scan; uint32_t flags, time; uintptr_t extra; } key_input;
typedef struct { uint32_t type; union { mouse_input mouse; key_input key; } u; } input;

int IsIconic(void *window) { (void)window; return 0; }
int ShowWindow(void *window, int command) { (void)window; (void)command; return 0; }
void *WindowFromPoint(int64_t point) { (void)point; return 0; }
intptr_t SendMessageW(void *window, uint32_t message, uintptr_t wparam, intptr_t lparam)
{ (void)window; (void)message; (void)wparam; (void)lparam; return 0; }
void *GetForegroundWindow(void) { return (void *)1; }
uintptr_t GetMessageExtraInfo(void) { return 0; }

uint32_t SendInput(uint32_t count, const input *inputs, int size)
{
    if (size != (int)sizeof(input)) return 0;
    for (uint32_t i = 0; i < count; i++) {
        if (inputs[i].type == 0)
            fprintf(stderr, "user32 SendInput mouse x=%d y=%d flags=0x%04x data=%d\n", inputs[i].u.mouse.dx,
                    inputs[i].u.mouse.dy, inputs[i].u.mouse.flags, (int32_t)inputs[i].u.mouse.data);
        else
            fprintf(stderr, "user32 SendInput key vk=0x%02x flags=0x%x\n", inputs[i].u.key.vk, inputs[i].u.key.flags);
    }
    fflush(stderr);
    return count;
}
