/* Stand-in for the one user32.dll call the window makes: SendMessageW, sent by ClaimCard
   (EM_SETCUEBANNER) as each text box gets its handle. Mono's text box has no cue banner, so
   it does nothing and returns 0. Mono loads it for "user32.dll" as libuser32.dll.so. */
#include <stdint.h>

intptr_t SendMessageW(void *hwnd, int msg, intptr_t wparam, const void *lparam)
{
    (void)hwnd; (void)msg; (void)wparam; (void)lparam;
    return 0;
}
