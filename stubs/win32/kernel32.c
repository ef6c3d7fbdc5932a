/* Stand-in for the few kernel32.dll functions Lantetia calls, built into libkernel32.so
   (src/App.config maps kernel32.dll to it away from Windows). */
#include <stdlib.h>

int SetProcessShutdownParameters(unsigned int level, unsigned int flags)
{
    return 1;
}

/* Frees what the winhttp stand-in allocated with malloc. */
void *GlobalFree(void *mem)
{
    free(mem);
    return NULL;
}

/* Any module is this process; the handle is only handed on to SetWindowsHookEx. */
void *GetModuleHandle(const void *name)
{
    static char module;
    return &module;
}
