/*
 * Stand-in for the few Windows API functions (kernel32, shell32, user32) that the launcher and
 * Velopack call under Mono, mapped to this library by the dllmaps in ValraVan.exe.config and
 * Velopack.dll.config. GetTickCount64 gives milliseconds since boot from the monotonic clock; the
 * shell and window calls have nothing to set on Linux and report success.
 */
#include <stdint.h>
#include <time.h>

uint64_t GetTickCount64(void)
{
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    return (uint64_t)now.tv_sec * 1000 + (uint64_t)now.tv_nsec / 1000000;
}

/* An HRESULT: S_OK. */
int32_t SetCurrentProcessExplicitAppUserModelID(const void *id)
{
    return 0;
}

/* A BOOL: TRUE. */
int32_t AllowSetForegroundWindow(int32_t process)
{
    return 1;
}
