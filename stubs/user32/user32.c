/* Stand-in for Windows' user32, which Mono does not have: the functions that EntryApp and
   MarketApp declare, built as libuser32.so beside the programs. No window of another process
   has a handle here, so the calls that read one report failure and the others report success. */
#include <stdint.h>

typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct { int32_t x, y; } POINT;

int SetProcessDPIAware(void) { return 1; }
int SetForegroundWindow(void *window) { return 1; }
int GetClientRect(void *window, RECT *rect) { return 0; }
int ClientToScreen(void *window, POINT *point) { return 0; }
int32_t SetWindowLong(void *window, int32_t index, int32_t value) { return 0; }
int ShowWindow(void *window, int32_t command) { return 1; }
int IsIconic(void *window) { return 0; }
void *GetWindow(void *window, uint32_t command) { return 0; }
int ReleaseCapture(void) { return 1; }
intptr_t SendMessage(void *window, int32_t message, intptr_t wParam, intptr_t lParam) { return 0; }
