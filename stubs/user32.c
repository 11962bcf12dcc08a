/* Stand-in for Windows' user32.dll (built as libuser32.so), not the real library: Windows is the
   host and is not here. Only the calls MainForm.OnHandleCreated makes: GetSystemMenu hands back a
   non-zero handle, and AppendMenuW writes each item's text to standard error. */
#include "utf16.h"

void *GetSystemMenu(void *hWnd, int bRevert)
{
    (void)bRevert;
    return hWnd ? hWnd : (void *)1;
}

int AppendMenuW(void *hMenu, int uFlags, intptr_t uIDNewItem, const uint16_t *lpNewItem)
{
    (void)hMenu;
    fprintf(stderr, "user32 AppendMenuW flags=0x%04x id=0x%04lx text=", uFlags, (long)uIDNewItem);
    print_utf16(lpNewItem);
    fputc('\n', stderr);
    return 1;
}
