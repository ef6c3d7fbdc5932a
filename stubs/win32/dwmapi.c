/* Stand-in for dwmapi.dll's DwmIsCompositionEnabled, built into libdwmapi.so: no desktop
   composition here. On arm64, Mono 6.8 passes another address in place of the result pointer, so
   the result is written on x86-64 only (a zeroed result means off there as well). */
int DwmIsCompositionEnabled(int *enabled)
{
#if defined(__x86_64__)
    *enabled = 0;
#endif
    return 0;
}
