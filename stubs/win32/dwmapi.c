/* Stand-in for dwmapi.dll's DwmIsCompositionEnabled, built into libdwmapi.so: no desktop
   composition here. Mono does not apply PreserveSig=false to a P/Invoke: it calls the function
   with no arguments and reads its return value as the bool, so 0 (S_OK on Windows) means off and
   nothing is written. */
int DwmIsCompositionEnabled(void)
{
    return 0;
}
