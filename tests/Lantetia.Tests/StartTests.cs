/*
 * Checks startup against the shared running app's log, registry, flyout and scripts. It then
 * reruns the private Program.Setup on edited registry values, and launches extra processes through
 * the test assembly's own entry point to check the single-instance handoff. Time takes the third
 * space-separated field of a log line: for "Thread 5: 1.23456 - [info] starting" that is 1.23456.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using Lantetia.Helpers;
using Microsoft.Win32;
using Xunit;
using static Lantetia.Tests.RunningApp;

namespace Lantetia.Tests
{
    [Collection("app")]
    public class StartTests
    {
        private static double Time(string log, string message)
        {
            // First matching line only; with no match, First throws.
            var line = log.Split('\n').First(l => l.Contains(message));
            return double.Parse(line.Split(' ')[2], CultureInfo.InvariantCulture);
        }

        // J1
        [Fact]
        public void StartAwaitsTheHelperSetsUpTheRegistryAndShowsTheIconOnceThePageLoads()
        {
            var log = Log;
            // The helper's ready line comes before the flyout is created, and the icon shows
            // within 15 s of start.
            Assert.True(log.IndexOf("lantetia-local ready") < log.IndexOf("Creating Main Flyout"));
            Assert.True(Time(log, "Showing Notification Area icon") - Time(log, "[info] starting") < 15);
            Assert.True(ConfigHelper.FirstRun);
            using (var key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Lantetia\Lantetia"))
            {
                Assert.Equal(ConfigHelper.FullVersionString, key.GetValue("LastVersionExecuted"));
                Assert.InRange(ConfigHelper.UpdatePercentile, 1, 100);
            }
            using (var key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Lantetia"))
            {
                Assert.Equal(ConfigHelper.FullVersionString, key.GetValue("DisplayVersion"));
            }
            Assert.NotNull(Program.JavaScriptBridge);
            // After start the flyout sits at (-9001, -9001).
            Assert.Equal(new Point(-9001, -9001), OnUi(() => Program.MainFlyout.Location));
            Assert.NotNull(Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Classes\Directory\shell\Lantetia\command"));
            Assert.Contains("document.lantetiaReachability = \"wifi\"", Scripts);
        }

        [Fact]
        public void SetupTellsAFirstRunFromAnUpgradeAndKeepsThePercentile()
        {
            // Kept so the reruns can be checked to leave the percentile as it was.
            var percentile = ConfigHelper.UpdatePercentile;
            using (var key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Lantetia\Lantetia"))
            {
                // An older recorded version makes Setup see an upgrade: Updated is set and
                // FirstRun stays false.
                key.SetValue("LastVersionExecuted", "0.9.0.0");
            }
            ConfigHelper.FirstRun = false;
            Call(typeof(Program), "Setup");
            Assert.True(ConfigHelper.Updated);
            Assert.False(ConfigHelper.FirstRun);

            using (var key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Lantetia\Lantetia"))
            {
                // With no recorded version, Setup treats the run as a first run and writes the
                // current version.
                key.DeleteValue("LastVersionExecuted");
            }
            Call(typeof(Program), "Setup");
            Assert.True(ConfigHelper.FirstRun);
            Assert.Equal(ConfigHelper.FullVersionString, Registry.GetValue(@"HKEY_CURRENT_USER\SOFTWARE\Lantetia\Lantetia", "LastVersionExecuted", null));
            Assert.Equal(percentile, ConfigHelper.UpdatePercentile);
        }

        private static int Launch(params string[] args)
        {
            // Each argument is quoted, so a path with a space such as "second launch.txt" stays
            // one argument; mono is started directly, without the shell.
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppFolder, "Lantetia.Tests.exe") + "\"" + string.Concat(args.Select(a => " \"" + a + "\"")))
            {
                UseShellExecute = false
            };
            using (var process = Process.Start(start))
            {
                Assert.True(process.WaitForExit(30000));
                return process.ExitCode;
            }
        }

        // J2
        [Fact]
        public void SecondLaunchHandsItsPathToTheRunningInstanceOrBringsItForward()
        {
            var path = Path.Combine(Profile, "second launch.txt");
            File.WriteAllText(path, "shared");
            // Given a path, the second launch exits with 0 and the running instance's helper logs
            // the file with its 6 bytes ("shared").
            Assert.Equal(0, Launch(path));
            WaitForLog("lantetia-local: drop shell file " + path + " 6 bytes");

            // With no path, the running instance is asked to show itself.
            Assert.Equal(0, Launch());
            WaitForLog("lantetia-local: display/focus requested");
        }
    }
}
