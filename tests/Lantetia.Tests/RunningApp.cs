/*
 * The xUnit collection fixture behind every "app" test class. Its constructor points Mono's
 * registry, APPDATA and LOCALAPPDATA at a fresh temp profile, puts stubs/bin first on PATH, clears
 * the proxy variables and captures console output. It then runs Program.Main on a background STA
 * thread and returns once the flyout and the tray icon exist. Static helpers let tests read stdout
 * and the log written since start, poll for a condition, run code on the UI thread and reach
 * private fields and methods. Dispose stops the app through the page's quit().
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Lantetia.Tests
{
    /// <summary>
    /// Lantetia.exe beside the tests, started once as Mono starts it (its command line set to
    /// Lantetia.exe), on a user profile and registry of its own. What the browser stand-in is given
    /// to run is read from standard output.
    /// </summary>
    public sealed class RunningApp : IDisposable
    {
        public static readonly string AppFolder = Path.GetDirectoryName(typeof(RunningApp).Assembly.Location);
        /// <summary>
        /// A new GUID per run keeps each run's profile apart.
        /// </summary>
        public static readonly string Profile = Path.Combine(Path.GetTempPath(), "lantetia-tests-" + Guid.NewGuid().ToString("N"));
        private static readonly StringWriter Output = new StringWriter();
        /// <summary>
        /// Byte length of the log file before the app starts; Log reads from this offset, which
        /// leaves out lines from earlier runs.
        /// </summary>
        private static long _logStart;
        private readonly Thread _thread;

        /// <summary>
        /// "__Internal" binds to an export of the Mono runtime itself; it sets the arguments the
        /// program sees as its command line.
        /// </summary>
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
            // Five folders up from the test output sits stubs/bin, put first so its programs are
            // found before others of the same name.
            Environment.SetEnvironmentVariable("PATH", Path.GetFullPath(Path.Combine(AppFolder, "../../../../../stubs/bin")) + ":" + Environment.GetEnvironmentVariable("PATH"));
            foreach (var proxy in new[] { "http_proxy", "https_proxy", "HTTP_PROXY", "HTTPS_PROXY" })
            {
                // Cleared so the helper's LANTETIA_PROXY comes out as "[]", as NodeProcessTests
                // expects.
                Environment.SetEnvironmentVariable(proxy, null);
            }
            Console.SetOut(TextWriter.Synchronized(Output));
            var log = new FileInfo(Path.Combine(AppFolder, "../Lantetia Log.txt"));
            _logStart = log.Exists ? log.Length : 0;

            // The single argument is the executable, so Main sees no file to share.
            mono_runtime_set_main_args(1, new[] { Path.Combine(AppFolder, "Lantetia.exe") });
            var main = typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            // Main is non-public, so it is invoked through reflection. The thread is marked
            // background so a program that hangs cannot keep the test process alive, and it is STA
            // because WinForms clipboard and drag-and-drop need that.
            _thread = new Thread(() => main.Invoke(null, null)) { IsBackground = true };
            _thread.SetApartmentState(ApartmentState.STA);
            _thread.Start();
            // Until both exist, OnUi and Tray would fail on null.
            Wait(() => Program.MainFlyout != null && Program.IconController.NotifyIcon != null, 30);
        }

        /// <summary>
        /// The scripts the flyout ran, and all else written to standard output.
        /// </summary>
        public static string Scripts
        {
            get { lock (Output) return Output.ToString(); }
        }

        /// <summary>
        /// The log written since the app started.
        /// </summary>
        public static string Log
        {
            get
            {
                // ReadWrite sharing lets the app keep writing while the log is read.
                using (var stream = new FileStream(Path.Combine(AppFolder, "../Lantetia Log.txt"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    stream.Position = _logStart;
                    return new StreamReader(stream).ReadToEnd();
                }
            }
        }

        public static void Wait(Func<bool> condition, int seconds = 10)
        {
            // Polls every 50 ms and fails with "timed out" once the deadline passes.
            var end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "timed out");
                Thread.Sleep(50);
            }
        }

        public static void WaitForLog(string text, int seconds = 10)
        {
            Wait(() => Log.Contains(text), seconds);
        }

        /// <summary>
        /// Runs the action and waits for one more log line holding the text; returns that line.
        /// </summary>
        public static string WaitForMore(string text, Action action, int seconds = 10)
        {
            // Counts the matching lines, runs the action, waits for the count to grow and returns
            // the first new one. For example, with 2 matches before, it returns lines()[2].
            Func<string[]> lines = () => Log.Split('\n').Where(l => l.Contains(text)).ToArray();
            var before = lines().Length;
            action();
            Wait(() => lines().Length > before, seconds);
            return lines()[before];
        }

        public static T OnUi<T>(Func<T> func)
        {
            // Invoke runs the delegate on the flyout's UI thread and blocks until it returns.
            return (T) Program.MainFlyout.Invoke(func);
        }

        public static void OnUi(MethodInvoker action)
        {
            Program.MainFlyout.Invoke(action);
        }

        public static object Get(object target, string field)
        {
            // A Type target means a static member with no instance. A field declared only on a
            // base class is not found, so the chained call throws.
            var type = target as Type ?? target.GetType();
            return type.GetField(field, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)
                .GetValue(target is Type ? null : target);
        }

        public static object Call(object target, string method, params object[] args)
        {
            var type = target as Type ?? target.GetType();
            // A method name with overloads makes GetMethod throw AmbiguousMatchException.
            return type.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)
                .Invoke(target is Type ? null : target, args);
        }

        /// <summary>
        /// The page's quit() ends the program and its helper (job J5).
        /// </summary>
        public void Dispose()
        {
            // The helper is fetched before quit() so its exit can be awaited afterwards; the main
            // thread gets 10 s and the helper 5 s.
            var helper = (System.Diagnostics.Process) Get(Program.NodeProcess, "_process");
            Program.JavaScriptBridge.quit();
            Assert.True(_thread.Join(10000) && helper.WaitForExit(5000), "quit() left the program or its helper running");
        }
    }

    /// <summary>
    /// Ties the "app" name to the fixture, so one RunningApp serves every class in the collection
    /// and is disposed after the last of them.
    /// </summary>
    [CollectionDefinition("app")]
    public class AppCollection : ICollectionFixture<RunningApp>
    {
    }
}
