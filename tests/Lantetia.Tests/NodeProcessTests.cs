/*
 * Covers NodeProcess, the wrapper around the helper process. It checks the helper's environment as
 * read from /proc, its restart after a kill, how output lines become log levels, how READY
 * releases WaitUntilReady, and which proxy setting wins. It also checks how DropFromDataObject
 * picks one format out of a data object. Output fakes a line of helper stdout by calling the
 * private output handler directly, so the mapping can be tested without the real helper writing
 * anything.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Lantetia.Core;
using Lantetia.Helpers;
using Xunit;
using static Lantetia.Tests.RunningApp;

namespace Lantetia.Tests
{
    [Collection("app")]
    public class NodeProcessTests
    {
        private static void Output(string line)
        {
            // DataReceivedEventArgs has no public constructor, so the non-public one taking the
            // line is invoked.
            var args = (DataReceivedEventArgs) typeof(DataReceivedEventArgs)
                .GetConstructor(BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(string) }, null)
                .Invoke(new object[] { line });
            Call(Program.NodeProcess, "process_OutputDataReceived", null, args);
        }

        // J3
        [Fact]
        public void HelperRunsWithItsEnvironmentAndIsRestartedWhenItExits()
        {
            var process = (Process) Get(Program.NodeProcess, "_process");
            // On Linux, /proc/<pid>/environ holds the process environment as NUL-separated
            // entries.
            var environment = File.ReadAllText("/proc/" + process.Id + "/environ").Split('\0');
            Assert.Contains("NODE_PATH=lib", environment);
            Assert.Contains("NODE_ENV=production", environment);
            Assert.Contains("LANTETIA_VERSION=" + ConfigHelper.FullVersionString, environment);
            // These paths come from the LOCALAPPDATA that RunningApp points into its profile.
            Assert.Contains("LANTETIA_APPDATA=" + Path.Combine(Profile, "Local"), environment);
            Assert.Contains("LANTETIA_SUPPORT_DIR=" + Path.Combine(Profile, "Local", "Lantetia"), environment);
            // "[]" because RunningApp clears every proxy variable before start.
            Assert.Contains("LANTETIA_PROXY=[]", environment);
            Assert.True(File.Exists(Path.Combine(Profile, "Local", "Lantetia", "ca.pem")));

            // After the kill the wrapper starts a new helper, which logs ready again within 15
            // seconds; _process is read again and is a live process.
            WaitForMore("lantetia-local ready", process.Kill, 15);
            Assert.False(((Process) Get(Program.NodeProcess, "_process")).HasExited);
        }

        [Fact]
        public void HelperOutputIsLoggedByKeywordAndReadyEndsTheWait()
        {
            // Leading keywords map to levels: INFO to debug, LOG to info, WARN to warn, ERROR to
            // error. The keyword is dropped from the logged text, and a line with no known keyword
            // is not logged.
            Output("INFO first keyword");
            Output("LOG second keyword");
            Output("WARN third keyword");
            Output("ERROR fourth keyword");
            Output("unknown fifth keyword");
            var log = Log;
            Assert.Contains("[debug] lantetia-local: first keyword", log);
            Assert.Contains("[info] lantetia-local: second keyword", log);
            Assert.Contains("[warn] lantetia-local: third keyword", log);
            Assert.Contains("[error] lantetia-local: fourth keyword", log);
            Assert.DoesNotContain("fifth keyword", log);

            // A fresh semaphore with count 0 makes WaitUntilReady block: the thread is still alive
            // after 500 ms, and it ends within a second of READY.
            typeof(NodeProcess).GetField("_waitSemaphore", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, new Semaphore(0, 1));
            var waiting = new Thread(Program.NodeProcess.WaitUntilReady);
            waiting.Start();
            Assert.False(waiting.Join(500));
            Output("READY");
            Assert.True(waiting.Join(1000));
        }

        [Fact]
        public void ProxyFromTheEnvironmentWinsOverTheDetectedOne()
        {
            // Created without running its constructor, so only _directory is set.
            // CreateNodeProcess then builds _process, whose StartInfo is inspected; the test never
            // starts it.
            var node = (NodeProcess) FormatterServices.GetUninitializedObject(typeof(NodeProcess));
            typeof(NodeProcess).GetField("_directory", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(node, AppFolder);
            Call(node, "CreateNodeProcess");
            Environment.SetEnvironmentVariable("http_proxy", "http://proxy.test:3128");
            // A LANTETIA_PROXY already in the environment is passed on unchanged even when
            // http_proxy is set. Once it is removed, the value is built from http_proxy instead.
            // Both are cleared in finally because the environment is shared by the whole test
            // process.
            Environment.SetEnvironmentVariable("LANTETIA_PROXY", "[{\"url\":\"http://set.test:1\"}]");
            try
            {
                Call(node, "SetupEnvironmentVariables");
                Assert.Equal("[{\"url\":\"http://set.test:1\"}]", ((Process) Get(node, "_process")).StartInfo.EnvironmentVariables["LANTETIA_PROXY"]);
                Environment.SetEnvironmentVariable("LANTETIA_PROXY", null);
                Call(node, "SetupEnvironmentVariables");
                Assert.Contains("http://proxy.test:3128", ((Process) Get(node, "_process")).StartInfo.EnvironmentVariables["LANTETIA_PROXY"]);
            }
            finally
            {
                Environment.SetEnvironmentVariable("http_proxy", null);
                Environment.SetEnvironmentVariable("LANTETIA_PROXY", null);
            }
        }

        // J8
        [Fact]
        public void PastedTextIsSavedToAGeneratedTextFile()
        {
            var line = WaitForMore("generated", () => NodeProcess.DropFromDataObject(new DataObject(DataFormats.Text, "pasted words")));
            // The file path is cut from the log line, from "/tmp/" to the next space.
            var path = line.Substring(line.IndexOf("/tmp/")).Split(' ')[0];
            Assert.EndsWith(".txt", path);
            Assert.Equal("pasted words", File.ReadAllText(path));
            // "pasted words" is 12 bytes.
            Assert.EndsWith(" 12 bytes generated", line.TrimEnd());
        }

        [Fact]
        public void PasteSendsOnlyTheFirstFormatPresent()
        {
            var file = Path.Combine(Profile, "pasted.txt");
            File.WriteAllText(file, "x");
            var data = new DataObject();
            // With a file drop and text both present, only the file is sent, logged as a paste of
            // 1 byte.
            data.SetData(DataFormats.FileDrop, new[] { file });
            data.SetData(DataFormats.Text, "https://text.example/ignored");
            NodeProcess.DropFromDataObject(data);
            WaitForLog("drop paste file " + file + " 1 bytes");

            data = new DataObject();
            data.SetData(DataFormats.Bitmap, new Bitmap(3, 2));
            data.SetData(DataFormats.Text, "https://text.example/also-ignored");
            // A bitmap beside text, passed with "printscreen" and true, is saved as a .png and
            // logged as a printscreen screenshot.
            Assert.Matches(@"drop printscreen file /tmp/lantetia-\w+\.png \d+ bytes screenshot", WaitForMore("printscreen", () => NodeProcess.DropFromDataObject(data, "printscreen", true)));

            data = new DataObject();
            // The URL format is read as UTF-16 and cut at the first NUL, so "second line" is never
            // sent.
            data.SetData("UniformResourceLocatorW", new MemoryStream(Encoding.Unicode.GetBytes("https://url.example/page\0\0\nsecond line")));
            data.SetData(DataFormats.Text, "https://text.example/ignored-too");
            NodeProcess.DropFromDataObject(data);
            WaitForLog("drop paste url https://url.example/page\n");

            NodeProcess.DropFromDataObject(new DataObject(DataFormats.Text, " lantetia://item/1 "));
            WaitForLog("drop paste url lantetia://item/1\n");
            WaitForMore("generated", () => NodeProcess.DropFromDataObject(new DataObject(DataFormats.Text, "file:///etc/hosts")));
            Assert.DoesNotContain("ignored", Log);
            Assert.DoesNotContain("drop paste url file:", Log);
        }
    }
}
