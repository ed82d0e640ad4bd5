/*
 * Stand-in for a real serial line, for tests and tries only: an LD_PRELOAD library that lets
 * Mono's SerialPort open a pseudo-terminal (the tester's stand-in, secutest_device.py).
 * Mono's SerialPort.Open() reads and sets the modem lines with TIOCMGET and TIOCMSET, which the
 * kernel answers on a pty with ENOTTY ("Inappropriate ioctl for device"). For those two requests,
 * and only when the real ioctl fails with ENOTTY, this returns 0; every other call is unchanged.
 * Build: gcc -shared -fPIC -o stubs/ptyserial.so stubs/ptyserial.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    void *arg;
    int result;

    va_start(args, request);
    arg = va_arg(args, void *);
    va_end(args);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    result = real_ioctl(fd, request, arg);
    if (result == -1 && errno == ENOTTY && (request == TIOCMGET || request == TIOCMSET))
        return 0;
    return result;
}
