using System.Reflection;
using System.Threading;

namespace Lantetia.Tests
{
    /// <summary>
    /// Run as "mono Lantetia.Tests.exe [path]" for a second launch: named mutexes are per process
    /// under Mono, so this process first holds the running instance's mutex, then starts the
    /// program with its own command line.
    /// </summary>
    public static class SecondLaunch
    {
        public static void Main()
        {
            using (new Mutex(true, "LantetiaAppMainMutex"))
            {
                typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            }
        }
    }
}
