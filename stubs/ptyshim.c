/*
 * Stand-in support for the GPS data logger's stand-in: Mono's SerialPort sets the modem lines and
 * the serial settings of the port it opens, which a pseudo-terminal refuses. Loaded with
 * LD_PRELOAD, this answers those requests with success when the real call fails with ENOTTY or
 * EINVAL, so the device window opens the stand-in's pseudo-terminal as a serial line.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <string.h>
#include <sys/ioctl.h>
#include <linux/serial.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list list;
    void *argument;
    int result;

    va_start(list, request);
    argument = va_arg(list, void *);
    va_end(list);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    result = real_ioctl(fd, request, argument);
    if (result < 0 && (errno == ENOTTY || errno == EINVAL)) {
        switch (request) {
        case TIOCMGET:
            *(int *)argument = TIOCM_DSR | TIOCM_CTS | TIOCM_CD;
            return 0;
        case TIOCGSERIAL:
            memset(argument, 0, sizeof(struct serial_struct));
            return 0;
        case TIOCMSET:
        case TIOCMBIS:
        case TIOCMBIC:
        case TIOCSSERIAL:
            return 0;
        }
    }
    return result;
}
