/*
 * Preload stand-in for a USB serial port's modem lines, for tests over a pseudo-terminal.
 * A pseudo-terminal has no DTR/RTS lines, so TIOCMGET, TIOCMSET, TIOCMBIS and TIOCMBIC fail
 * there with ENOTTY, and SerialPort.Open fails. Where they fail, this library keeps the line
 * state itself and succeeds, as a USB serial port does. Every other call goes to the real ioctl.
 * Reads end as on a USB serial port too. When the far end of a pseudo-terminal closes, poll may
 * report the hang-up without POLLIN, which Mono's serial read takes for a timeout; poll here adds
 * POLLIN to a hang-up, so the read reports the end of the stream. Closing a port wakes no reader
 * blocked in poll on Linux, and such a reader would later read whatever file reuses the number;
 * an endless wait on one descriptor is therefore taken in slices and ends as POLLNVAL once the
 * descriptor is closed or names another file.
 * Build: gcc -shared -fPIC -o libptyioctl.so ptyioctl.c -ldl ; load with LD_PRELOAD.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <poll.h>
#include <sys/stat.h>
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

int poll(struct pollfd *fds, nfds_t nfds, int timeout)
{
    static int (*real_poll)(struct pollfd *, nfds_t, int);
    if (!real_poll)
        real_poll = (int (*)(struct pollfd *, nfds_t, int))dlsym(RTLD_NEXT, "poll");

    struct stat first, now;
    int watch = nfds == 1 && timeout < 0 && fstat(fds[0].fd, &first) == 0;
    int rc;
    while ((rc = real_poll(fds, nfds, watch ? 200 : timeout)) == 0 && watch)
    {
        if (fstat(fds[0].fd, &now) != 0 || now.st_dev != first.st_dev || now.st_ino != first.st_ino)
        {
            fds[0].revents = POLLNVAL;
            return 1;
        }
    }
    for (nfds_t i = 0; rc > 0 && i < nfds; i++)
    {
        if ((fds[i].revents & POLLHUP) && (fds[i].events & POLLIN))
            fds[i].revents |= POLLIN;
    }
    return rc;
}
