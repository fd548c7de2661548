/*
 * Stand-in for the serial cable's line control: loaded with LD_PRELOAD into a program whose
 * serial port is one end of a pseudo-terminal pair (socat), it answers the ioctls that a real
 * serial port takes and a pseudo-terminal refuses (modem lines TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC,
 * and TIOCGSERIAL/TIOCSSERIAL, with which Mono sets an unusual rate such as 6000000 baud). Only
 * when the real call fails on a terminal is the request answered as accepted.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <linux/serial.h>
#include <stdarg.h>
#include <string.h>
#include <sys/ioctl.h>
#include <unistd.h>

int ioctl(int fd, unsigned long request, ...)
{
	static int (*real_ioctl)(int, unsigned long, ...);
	if (!real_ioctl)
		real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
	va_list args;
	va_start(args, request);
	void *argument = va_arg(args, void *);
	va_end(args);

	int result = real_ioctl(fd, request, argument);
	if (result == 0 || !isatty(fd))
		return result;
	switch (request) {
	case TIOCGSERIAL: {
		struct serial_struct *serial = argument;
		memset(serial, 0, sizeof(*serial));
		serial->baud_base = 24000000;
		serial->xmit_fifo_size = 4096;
		return 0;
	}
	case TIOCMGET:
		*(int *)argument = TIOCM_DTR | TIOCM_RTS | TIOCM_CTS | TIOCM_DSR | TIOCM_CD;
		return 0;
	case TIOCSSERIAL:
	case TIOCMSET:
	case TIOCMBIS:
	case TIOCMBIC:
		return 0;
	default:
		return result;
	}
}
