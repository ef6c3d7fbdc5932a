using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Lantetia.Core;
using Lantetia.Helpers;
using Microsoft.Win32;
using Xunit;
using static Lantetia.Tests.RunningApp;

namespace Lantetia.Tests
{
    [Collection("app")]
    public class BridgeTests
    {
        private static JavaScriptBridge Bridge
        {
            get { return Program.JavaScriptBridge; }
        }

        // J5
        [Fact]
        public void PageCallsReachTheFlyoutTheIconAndTheClipboard()
        {
            var flyout = Program.MainFlyout;
            Bridge.show();
            Bridge.resize(320, 240);
            Wait(() => OnUi(() => flyout.Visible && flyout.ClientSize == new Size(320, 240)));
            Bridge.hide();
            Wait(() => !flyout.Visible);

            Bridge.copy("copied by the page");
            Assert.Equal("copied by the page", OnUi(() => Clipboard.GetText()));
            Bridge.setTooltip("Lantetia: 2 items");
            Assert.Equal("Lantetia: 2 items", Program.IconController.NotifyIcon.NotifyIcon.Text);
            Bridge.setBusy(true);
            Assert.True(flyout.Busy);
            Bridge.setBusy(false);
            Assert.Equal(ConfigHelper.FullVersionString, Bridge.version());
            Assert.Equal("bottom", Bridge.barOrientation());
            Assert.Equal(LogHelper.Filename, Bridge.logFilename());
            Bridge.inspect();
            Assert.Contains("DevTools: " + ConfigHelper.LantetiaHost + "/\n<!DOCTYPE html>", Scripts);
            Bridge.tip(1, 0, 0, 1);
            Bridge.ding();
            Bridge.openProxySettings();
        }

        // J18
        [Fact]
        public void AboutWindowShowsAgainAfterItIsClosed()
        {
            var about = Program.AboutForm;
            Bridge.about();
            Wait(() => OnUi(() => about.Visible));
            Assert.Contains(ConfigHelper.FullVersionString, OnUi(() => about.Controls["versionLabel"].Text));
            OnUi(about.Close);
            Assert.False(OnUi(() => about.Visible || about.IsDisposed));
            Bridge.about();
            Wait(() => OnUi(() => about.Visible));
            OnUi(about.Hide);
        }

        // J20
        [Fact]
        public void AutolaunchWritesTheRunValueThatItReads()
        {
            Bridge.setAutolaunch(true);
            Assert.Equal("\"" + Path.Combine(AppFolder, "Lantetia.exe") + "\"",
                Registry.GetValue(@"HKEY_CURRENT_USER\SOFTWARE\Microsoft\Windows\CurrentVersion\Run", "Lantetia", null));
            Assert.True(Bridge.autolaunch());
            Bridge.setAutolaunch(false);
            Assert.False(Bridge.autolaunch());
        }
    }
}
