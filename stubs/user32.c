/* Stand-in for Windows' user32.dll, built as libuser32.so beside S1Agent.exe so that Mono finds
   the four functions that WinApi declares. There are no windows to reach here: only
   RegisterWindowMessage does real work, the others answer that no window was reached. */
#include <stdint.h>

/* The same string always gives the same message id, in 0xC000 to 0xFFFF. */
int RegisterWindowMessage(const char *message)
{
    uint32_t hash = 2166136261u;
    while (*message)
        hash = (hash ^ (unsigned char)*message++) * 16777619u;
    return 0xC000 + (int)(hash % 0x4000);
}

int PostMessage(void *hwnd, int msg, void *wparam, void *lparam) { return 0; }
int ShowWindow(void *hwnd, int cmdshow) { return 0; }
int SetForegroundWindow(void *hwnd) { return 0; }
