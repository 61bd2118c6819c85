/*
 * Stand-in for an RS232 line's modem-control lines (DTR, RTS, CTS...) on a pseudo-terminal, which has none:
 * loaded with LD_PRELOAD, it answers success (no lines set) where the kernel answers ENOTTY to
 * TIOCMGET, TIOCMSET, TIOCMBIS or TIOCMBIC, and passes every other call on unchanged.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <stddef.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
   static int (*real_ioctl)(int, unsigned long, ...);
   va_list args;
   va_start(args, request);
   void *argument = va_arg(args, void *);
   va_end(args);

   if (real_ioctl == NULL)
   {
      real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
   }

   int result = real_ioctl(fd, request, argument);

   if (result == -1 && errno == ENOTTY
       && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
   {
      if (request == TIOCMGET)
      {
         *(int *)argument = 0;
      }

      return 0;
   }

   return result;
}
