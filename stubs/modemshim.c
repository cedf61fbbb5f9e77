/*
 * Stand-in for a serial line's modem control lines (DTR, RTS, CTS, DSR, CD, RI).
 * Mono opens a port by setting DTR and RTS with ioctl TIOCMGET/TIOCMSET, which a
 * pseudo-terminal refuses with ENOTTY. Loaded with LD_PRELOAD, this makes those two
 * calls succeed on such a line as if every modem signal were low, and passes every
 * other call through unchanged.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...) = 0;
    va_list ap;
    void *arg;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

    int ret = real_ioctl(fd, request, arg);
    if (ret == -1 && errno == ENOTTY && (request == TIOCMGET || request == TIOCMSET))
    {
        if (request == TIOCMGET && arg)
            *(int *)arg = 0;
        errno = 0;
        return 0;
    }
    return ret;
}
