/*
 * Calls UpdateHelper's timer callback directly through RunningApp's reflection helpers, with a
 * shell script as Downloader.exe that records the arguments of each run. The tests then check
 * where the updater was moved, which arguments it got and the timer interval the callback set.
 */
using System.Diagnostics;
using System.IO;
using Lantetia.Helpers;
using Microsoft.Win32;
using Xunit;
using static Lantetia.Tests.RunningApp;
using Timer = System.Timers.Timer;

namespace Lantetia.Tests
{
    [Collection("app")]
    public class UpdateTests
    {
        /// <summary>
        /// Parent folder of AppFolder, where the periodic check moves the updater.
        /// </summary>
        private static readonly string Moved = Path.GetFullPath(Path.Combine(AppFolder, "../Downloader.exe"));

        /// <summary>
        /// An updater that notes each run's arguments.
        /// </summary>
        private static string NewDownloader()
        {
            var runs = Path.Combine(Profile, "downloader runs.txt");
            File.Delete(runs);
            var path = Path.Combine(AppFolder, "Downloader.exe");
            // Each run appends its arguments as one line, so the runs file lists calls in order.
            File.WriteAllText(path, "#!/bin/sh\necho \"$*\" >> '" + runs + "'\n");
            Process.Start("chmod", "+x \"" + path + "\"").WaitForExit();
            return runs;
        }

        private static void PeriodicCheck()
        {
            // Null sender and arguments; the timer is then stopped so it cannot fire again
            // mid-test.
            Call(typeof(UpdateHelper), "timer_Elapsed", null, null);
            ((Timer) Get(typeof(UpdateHelper), "_timer")).Stop();
        }

        // J15
        [Fact]
        public void UpdaterIsMovedUpAndRunQuietlyEachHour()
        {
            File.WriteAllText(Moved, "an earlier updater");
            var runs = NewDownloader();
            PeriodicCheck();
            Assert.False(File.Exists(Path.Combine(AppFolder, "Downloader.exe")));
            Assert.False(File.Exists(Path.Combine(AppFolder, "../Downloader.backup.exe")));
            // The moved file holds the script text, proving the earlier updater was replaced.
            Assert.Contains(runs, File.ReadAllText(Moved));
            // 3600000 ms is one hour.
            Assert.Equal(3600000, ((Timer) Get(typeof(UpdateHelper), "_timer")).Interval);
            Wait(() => UpdateHelper.CheckedForUpdates && File.Exists(runs));
            Assert.Equal("/U /Q\n", File.ReadAllText(runs));

            UpdateHelper.CheckForUpdates(false);
            // A check with false runs the updater without /Q, adding a second line.
            Wait(() => File.ReadAllText(runs) == "/U /Q\n/U\n");
        }

        [Fact]
        public void DevChannelChecksEachMinuteAndAFirstUpdaterIsMovedUp()
        {
            File.Delete(Moved);
            NewDownloader();
            Registry.SetValue(@"HKEY_CURRENT_USER\SOFTWARE\Lantetia\Lantetia", "UpdateChannel", "dev");
            try
            {
                PeriodicCheck();
            }
            finally
            {
                // Removed in finally so later tests see the default channel.
                Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Lantetia\Lantetia", true).DeleteValue("UpdateChannel");
            }
            Assert.True(File.Exists(Moved));
            // 60000 ms is one minute.
            Assert.Equal(60000, ((Timer) Get(typeof(UpdateHelper), "_timer")).Interval);
        }
    }
}
