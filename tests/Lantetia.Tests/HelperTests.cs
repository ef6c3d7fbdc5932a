using System;
using System.IO;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Text;
using Lantetia.Helpers;
using Microsoft.Win32;
using Xunit;
using static Lantetia.Tests.RunningApp;

namespace Lantetia.Tests
{
    [Collection("app")]
    public class HelperTests
    {
        private const string TrayNotify = @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\TrayNotify";

        private static void NetworkAvailable(bool available)
        {
            var args = typeof(NetworkAvailabilityEventArgs)
                .GetConstructor(BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(bool) }, null)
                .Invoke(new object[] { available });
            Call(typeof(ReachabilityHelper), "NetworkChange_NetworkAvailabilityChanged", null, args);
        }

        private static string Proxy(string http, string https)
        {
            Environment.SetEnvironmentVariable("http_proxy", http);
            Environment.SetEnvironmentVariable("https_proxy", https);
            try
            {
                return Program.JavaScriptBridge.proxy();
            }
            finally
            {
                Environment.SetEnvironmentVariable("http_proxy", null);
                Environment.SetEnvironmentVariable("https_proxy", null);
            }
        }

        // J11
        [Fact]
        public void ReachabilityChangeIsSetOnThePageAndDispatched()
        {
            NetworkAvailable(false);
            Assert.Equal(Reachability.Offline, ReachabilityHelper.Reachability);
            Assert.Contains("document.lantetiaReachability = \"offline\";\n                var evt = document.createEvent('Events');\n                evt.initEvent('lantetiareachabilitychange', true, true);", Scripts);
            NetworkAvailable(true);
            Assert.Equal(Reachability.Wifi, ReachabilityHelper.Reachability);
        }

        // J12
        [Fact]
        public void ProxyOfTheUserIsListedForEachScheme()
        {
            Assert.Equal("[{\"url\":\"http://proxy.test:3128\",\"scheme\":\"http\"},{\"url\":\"http://proxy.test:3128\",\"scheme\":\"https\"},{\"url\":\"ftp://proxy.test:3128\",\"scheme\":\"ftp\"}]",
                Proxy("http://proxy.test:3128/", "proxy.test:3128"));
        }

        [Fact]
        public void ProxyPerSchemeGivesOneEntryEachAndNoProxyNone()
        {
            Assert.Equal("[{\"url\":\"http://plain.test:80\",\"scheme\":\"http\"},{\"url\":\"http://secure.test:443\",\"scheme\":\"https\"}]",
                Proxy("plain.test:80", "secure.test:443"));
            Assert.Equal("[{\"url\":\"http://plain.test:80\",\"scheme\":\"http\"}]", Proxy("plain.test:80", null));
            Assert.Equal("[]", Proxy(null, null));
        }

        // J13
        [Fact]
        public void ExplorerEntriesAreRemovedAndAddedAgain()
        {
            var keys = new[] { @"SOFTWARE\Classes\*\shell\Lantetia", @"SOFTWARE\Classes\Directory\shell\Lantetia", @"SOFTWARE\Classes\Directory\background\shell\Lantetia" };
            ShellHelper.RemoveFromShell();
            Assert.All(keys, key => Assert.Null(Registry.CurrentUser.OpenSubKey(key)));
            ShellHelper.AddToShell();
            var exe = "\"" + Path.Combine(AppFolder, "Lantetia.exe") + "\"";
            Assert.Equal(exe + " \"%1\"", Registry.CurrentUser.OpenSubKey(keys[0] + @"\command").GetValue(""));
            Assert.Equal("Player", Registry.CurrentUser.OpenSubKey(keys[1]).GetValue("MultiSelectModel"));
            Assert.Equal(exe + " \"%V\"", Registry.CurrentUser.OpenSubKey(keys[2] + @"\command").GetValue(""));
        }

        private static byte[] IconStreams(params string[] paths)
        {
            var streams = new byte[20 + 1640 * paths.Length];
            streams[12] = (byte) paths.Length;
            for (var i = 0; i < paths.Length; i++)
            {
                Encoding.Unicode.GetBytes(NotificationAreaHelper.Rot13(paths[i]), 0, paths[i].Length, streams, 20 + 1640 * i);
            }
            using (var key = Registry.CurrentUser.CreateSubKey(TrayNotify))
            {
                key.SetValue("IconStreams", streams);
            }
            NotificationAreaHelper.MakeSureAppIsVisible();
            return (byte[]) Registry.CurrentUser.OpenSubKey(TrayNotify).GetValue("IconStreams");
        }

        // J14
        [Fact]
        public void MissingTrayRecordIsAppendedAlwaysShown()
        {
            var exe = Assembly.GetEntryAssembly().Location;
            var streams = IconStreams(@"C:\Other\other.exe");
            Assert.Equal(20 + 2 * 1640, streams.Length);
            Assert.Equal(2, streams[12]);
            Assert.Equal(1, streams[20 + 1636]);
            Assert.Equal(exe, NotificationAreaHelper.Rot13(Encoding.Unicode.GetString(streams, 20 + 1640, 528)));
            Assert.Equal(2, streams[20 + 1640 + 528]);
        }

        [Fact]
        public void FoundTrayRecordIsSetToAlwaysShow()
        {
            var streams = IconStreams(Assembly.GetEntryAssembly().Location);
            Assert.Equal(20 + 1640, streams.Length);
            Assert.Equal(2, streams[20 + 528]);
            Assert.Equal("Nopqrstuvwxyzabcdefghijklm 1.2", NotificationAreaHelper.Rot13("Abcdefghijklmnopqrstuvwxyz 1.2\0padding"));
        }
    }
}
