/* Stand-in for Windows' shell32.dll (built as libshell32.so), not the real library: Windows is the
   host and is not here. Only SHChangeNotify, which writes the event, and the path when one is
   given (SHCNF_PATHW), to standard error. */
#include "utf16.h"

#define SHCNF_PATHW 0x0005

void SHChangeNotify(uint32_t wEventId, uint32_t uFlags, const void *dwItem1, const void *dwItem2)
{
    (void)dwItem2;
    fprintf(stderr, "shell32 SHChangeNotify event=0x%08x", wEventId);
    if ((uFlags & 0xFF) == SHCNF_PATHW && dwItem1) {
        fputs(" path=", stderr);
        print_utf16((const uint16_t *)dwItem1);
    }
    fputc('\n', stderr);
}
