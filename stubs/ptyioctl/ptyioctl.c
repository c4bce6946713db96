/*
 * Preload stand-in for a USB serial port's modem lines, for tests over a pseudo-terminal.
 * A pseudo-terminal has no DTR/RTS lines, so TIOCMGET, TIOCMSET, TIOCMBIS and TIOCMBIC fail
 * there with ENOTTY, and SerialPort.Open fails. Where they fail, this library keeps the line
 * state itself and succeeds, as a USB serial port does. Every other call goes to the real ioctl.
 * Build: gcc -shared -fPIC -o libptyioctl.so ptyioctl.c -ldl ; load with LD_PRELOAD.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

static int modem_lines = TIOCM_CTS | TIOCM_DSR | TIOCM_CD;

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);

    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");

    int rc = real_ioctl(fd, request, arg);
    if (rc != -1 || (errno != ENOTTY && errno != EINVAL))
        return rc;

    switch (request)
    {
    case TIOCMGET:
        *(int *)arg = modem_lines;
        return 0;
    case TIOCMSET:
        modem_lines = *(int *)arg;
        return 0;
    case TIOCMBIS:
        modem_lines |= *(int *)arg;
        return 0;
    case TIOCMBIC:
        modem_lines &= ~*(int *)arg;
        return 0;
    default:
        return rc;
    }
}
