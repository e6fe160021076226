/* Stand-in support for the test rig (not part of the product): an LD_PRELOAD shim that lets
 * Mono 6.8's SerialPort open a pseudo-terminal. A pty has no modem lines, so the kernel answers
 * TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC with ENOTTY, which this Mono turns into "Inappropriate
 * ioctl for device". Here that ENOTTY becomes success (TIOCMGET reports no lines set).
 * Build: gcc -shared -fPIC -o ptyshim.so stubs/ptyshim.c -ldl   Use: LD_PRELOAD=ptyshim.so mono ... */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    va_start(args, request);
    void *arg = va_arg(args, void *);
    va_end(args);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int result = real_ioctl(fd, request, arg);
    if (result == -1 && errno == ENOTTY
        && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
    {
        if (request == TIOCMGET && arg)
            *(int *)arg = 0;
        return 0;
    }
    return result;
}
