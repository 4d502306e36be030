/* Stand-in for a serial port's modem lines, for LD_PRELOAD: a pseudo-terminal has none and
 * refuses TIOCMGET and TIOCMSET with ENOTTY, which makes Mono's SerialPort.Open fail. On a
 * terminal that refuses them, TIOCMSET keeps the lines it is given and TIOCMGET answers them
 * with CTS, DSR and carrier up, as a connected serial device would. Every other call goes on
 * to the C library.
 * Build: gcc -shared -fPIC -o stubs/ptyserial.so stubs/ptyserial.c -ldl */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

static int lines = TIOCM_DTR | TIOCM_RTS;

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list args;
    va_start(args, request);
    void *arg = va_arg(args, void *);
    va_end(args);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    int result = real_ioctl(fd, request, arg);
    if (result == -1 && errno == ENOTTY && isatty(fd)) {
        if (request == TIOCMGET) {
            *(int *)arg = lines | TIOCM_CTS | TIOCM_DSR | TIOCM_CAR;
            return 0;
        }
        if (request == TIOCMSET) {
            lines = *(int *)arg & (TIOCM_DTR | TIOCM_RTS);
            return 0;
        }
        errno = ENOTTY;
    }
    return result;
}
