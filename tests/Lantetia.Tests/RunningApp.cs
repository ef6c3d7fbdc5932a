using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Lantetia.Tests
{
    /// <summary>
    /// Lantetia.exe beside the tests, started once as Mono starts it (its command line set to
    /// Lantetia.exe), on a user profile of its own.
    /// </summary>
    public sealed class RunningApp : IDisposable
    {
        public static readonly string Directory = Path.GetDirectoryName(typeof(RunningApp).Assembly.Location);
        public static readonly string Profile = Path.Combine(Path.GetTempPath(), "lantetia-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly string Log = Path.GetFullPath(Path.Combine(Directory, "../Lantetia Log.txt"));

        private readonly Thread _thread;

        [DllImport("__Internal")]
        private static extern int mono_runtime_set_main_args(int argc, string[] argv);

        public RunningApp()
        {
            // Mono keeps the user's registry under this folder.
            typeof(object).Assembly.GetType("Microsoft.Win32.KeyHandler")
                .GetField("user_store", BindingFlags.NonPublic | BindingFlags.Static)
                .SetValue(null, Path.Combine(Profile, "registry"));
            Environment.SetEnvironmentVariable("APPDATA", Path.Combine(Profile, "Roaming"));
            Environment.SetEnvironmentVariable("LOCALAPPDATA", Path.Combine(Profile, "Local"));
            Environment.SetEnvironmentVariable("PATH", Path.GetFullPath(Path.Combine(Directory, "../../../../../stubs/bin")) + ":" + Environment.GetEnvironmentVariable("PATH"));

            mono_runtime_set_main_args(1, new[] { Path.Combine(Directory, "Lantetia.exe") });
            var main = typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            _thread = new Thread(() => main.Invoke(null, null));
            _thread.SetApartmentState(ApartmentState.STA);
            _thread.Start();
            Wait(() => Program.IconController != null && Program.IconController.NotifyIcon != null, 30);
        }

        public static void Wait(Func<bool> condition, int seconds = 10)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "timed out");
                Thread.Sleep(50);
            }
        }

        public static T OnUi<T>(Func<T> func)
        {
            return (T) Program.MainFlyout.Invoke(func);
        }

        public static void OnUi(MethodInvoker action)
        {
            Program.MainFlyout.Invoke(action);
        }

        public void Dispose()
        {
            OnUi(Application.Exit);
            _thread.Join(10000);
        }
    }

    [CollectionDefinition("app")]
    public class AppCollection : ICollectionFixture<RunningApp>
    {
    }
}
