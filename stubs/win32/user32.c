/* Stand-in for the user32.dll keyboard hook functions and DestroyIcon, built into libuser32.so. The
   keyboard is a device that is not here: the hook is kept, but no key events reach it. Under Mono an
   icon handle is a libgdiplus image, which DestroyIcon frees. */
#include <dlfcn.h>
#include <stddef.h>

typedef void *(*HOOKPROC)(int code, void *wParam, void *lParam);

static HOOKPROC hook_proc;
static int hook_handle;

void *SetWindowsHookEx(int idHook, HOOKPROC proc, void *module, unsigned int threadId)
{
    hook_proc = proc;
    return &hook_handle;
}

int UnhookWindowsHookEx(void *hook)
{
    if (hook != &hook_handle)
        return 0;
    hook_proc = NULL;
    return 1;
}

void *CallNextHookEx(void *hook, int code, void *wParam, void *lParam)
{
    return NULL;
}

int DestroyIcon(void *icon)
{
    int (*dispose)(void *) = (int (*)(void *)) dlsym(dlopen("libgdiplus.so.0", RTLD_LAZY), "GdipDisposeImage");
    return dispose != NULL && dispose(icon) == 0;
}
