/*
 * Stand-in for a serial driver's modem-line and custom-divisor calls, so that Mono's SerialPort
 * can run on a pseudo-terminal (the device stand-ins' ports). Loaded with LD_PRELOAD, it answers
 * TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC and TIOCGSERIAL/TIOCSSERIAL only when the real call failed
 * with ENOTTY, that is on a pty; every other call goes to the real ioctl unchanged.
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
	va_list args;
	void *arg;
	int result;

	va_start(args, request);
	arg = va_arg(args, void *);
	va_end(args);
	if (!real_ioctl)
		real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
	result = real_ioctl(fd, request, arg);
	if (result != -1 || errno != ENOTTY)
		return result;

	switch (request) {
	case TIOCMGET:
		*(int *)arg = TIOCM_DTR | TIOCM_RTS | TIOCM_CTS | TIOCM_DSR | TIOCM_CD;
		return 0;
	case TIOCMSET:
	case TIOCMBIS:
	case TIOCMBIC:
	case TIOCSSERIAL:
		return 0;
	case TIOCGSERIAL:
		/* A base clock that 250000 baud divides evenly, for the custom divisor. */
		memset(arg, 0, sizeof(struct serial_struct));
		((struct serial_struct *)arg)->baud_base = 4000000;
		return 0;
	}
	return result;
}
