/* Stand-in modem lines for a pseudo-terminal, loaded with LD_PRELOAD: a pty has no DTR, RTS and
 * the rest, and Mono's SerialPort.Open fails when TIOCMGET / TIOCMSET answer ENOTTY. When the
 * real ioctl fails so, the modem-line requests are answered from a kept state, as a serial line
 * would; everything else passes through. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

static int lignes = TIOCM_DTR | TIOCM_RTS | TIOCM_CTS | TIOCM_DSR | TIOCM_CAR;

int ioctl(int fd, unsigned long requete, ...) {
    static int (*reel)(int, unsigned long, void *);
    va_list args;
    void *arg;
    int r;
    va_start(args, requete);
    arg = va_arg(args, void *);
    va_end(args);
    if (!reel) reel = dlsym(RTLD_NEXT, "ioctl");
    r = reel(fd, requete, arg);
    if (r != -1 || errno != ENOTTY) return r;
    switch (requete) {
    case TIOCMGET: *(int *)arg = lignes; return 0;
    case TIOCMSET: lignes = *(int *)arg; return 0;
    case TIOCMBIS: lignes |= *(int *)arg; return 0;
    case TIOCMBIC: lignes &= ~*(int *)arg; return 0;
    }
    return r;
}
