/*
 * Stand-in for a serial device's modem lines. No serial port exists on these machines, so a
 * pseudo-terminal pair from socat plays the device (see serial-device.sh). A pty has no DTR/RTS
 * lines and refuses their ioctls with ENOTTY, while Mono's SerialPort sets them on open. Loaded
 * with LD_PRELOAD into the bridge only, this answers TIOCMGET, TIOCMSET, TIOCMBIS and TIOCMBIC from
 * the line state it was given, and passes every other call to the real ioctl.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

static int lines;

int ioctl(int fd, unsigned long request, ...) {
    static int (*real)(int, unsigned long, ...);
    va_list args;
    va_start(args, request);
    int *value = va_arg(args, int *);
    va_end(args);
    if (!real) real = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int result = real(fd, request, value);
    if (result != -1 || errno != ENOTTY || !value) return result;
    switch (request) {
    case TIOCMGET: *value = lines; return 0;
    case TIOCMSET: lines = *value; return 0;
    case TIOCMBIS: lines |= *value; return 0;
    case TIOCMBIC: lines &= ~*value; return 0;
    }
    return result;
}
