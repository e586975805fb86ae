/* A plain stand-in for user32.dll, which this machine lacks: each function that QuickSupport's
   DllImports name, doing only what lets the program run. SendInput writes each INPUT it is given
   to standard error; the input desktop is named "Default"; no window lies under any point. */
#include <stdint.h>
#include <stdio.h>

typedef struct { int32_t dx, dy; uint32_t mouseData, dwFlags, time; uintptr_t extra; } MOUSEINPUT;
typedef struct { uint16_t wVk, wScan; uint32_t dwFlags, time; uintptr_t extra; } KEYBDINPUT;
typedef struct { uint32_t type; union { MOUSEINPUT mi; KEYBDINPUT ki; } u; } INPUT;
typedef struct { int32_t x, y; } POINT;

uint32_t SendInput(uint32_t count, INPUT *inputs, int size)
{
    for (uint32_t i = 0; i < count; i++) {
        INPUT *in = (INPUT *)((char *)inputs + (size_t)i * size);
        if (in->type == 0)
            fprintf(stderr, "SendInput mouse dx=%d dy=%d data=%d flags=0x%x\n",
                    in->u.mi.dx, in->u.mi.dy, (int32_t)in->u.mi.mouseData, in->u.mi.dwFlags);
        else
            fprintf(stderr, "SendInput key vk=%u flags=0x%x\n", in->u.ki.wVk, in->u.ki.dwFlags);
    }
    fflush(stderr);
    return count;
}

void *OpenInputDesktop(uint32_t flags, int inherit, uint32_t access) { return (void *)1; }
int CloseDesktop(void *desktop) { return 1; }

int GetUserObjectInformationW(void *obj, int index, uint16_t *info, uint32_t length, uint32_t *needed)
{
    static const char name[] = "Default";
    if (needed) *needed = sizeof name * 2;
    if (length < sizeof name * 2) return 0;
    for (size_t i = 0; i < sizeof name; i++) info[i] = (uint16_t)name[i];
    return 1;
}

void *WindowFromPoint(POINT p) { return 0; }
void *GetAncestor(void *window, uint32_t flags) { return 0; }
intptr_t SendMessage(void *window, int msg, intptr_t w, intptr_t l) { return 0; }
int PostMessage(void *window, int msg, intptr_t w, intptr_t l) { return 1; }
int FlashWindowEx(void *info) { return 1; }
