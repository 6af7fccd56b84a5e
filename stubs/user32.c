/* Stand-in for Windows' user32 under Mono: the three calls that Program.cs declares answer
   success and move no window, since Mono's X11 driver owns the windows here. */
#include <stdint.h>
int SetWindowPos(void *w, void *after, int x, int y, int cx, int cy, unsigned flags) { return 1; }
int ReleaseCapture(void) { return 1; }
intptr_t SendMessage(void *w, int msg, int wParam, int lParam) { return 0; }
