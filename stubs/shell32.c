/* A stand-in for Windows' shell32.dll on Linux, with just the function Astrid.Tray imports. */
#include <stdint.h>

/* Nothing here groups windows or toasts by app id, so taking one always succeeds (S_OK). */
int SetCurrentProcessExplicitAppUserModelID(const uint16_t *appId) { return 0; }
