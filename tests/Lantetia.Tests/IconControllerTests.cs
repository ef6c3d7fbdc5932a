/*
 * Drives the shared running app's tray icon by reaching into it with reflection: private click,
 * balloon and drag handlers are raised on the UI thread, and the tests check the flyout, the drag
 * tooltip, the auto-upload pause, the keyboard hook and the log lines that follow. The helpers at
 * the top feed every test. Click spaces clicks past the flyout's guard, HoldAlt turns clicks into
 * Alt-clicks, and Drag invokes a stored drag handler and returns its arguments. All classes in the
 * "app" collection share one process, so each test puts back what it changes: it hides the flyout,
 * releases Alt, turns auto-upload off and returns to the normal state.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Lantetia.Helpers;
using Lantetia.UI;
using Xunit;
using static Lantetia.Tests.RunningApp;

namespace Lantetia.Tests
{
    [Collection("app")]
    public class IconControllerTests
    {
        /// <summary>
        /// The controller the running program built; every helper below reaches the tray through
        /// it.
        /// </summary>
        private static IconController Icon
        {
            get { return Program.IconController; }
        }

        private static NotifyIcon Tray
        {
            // The WinForms NotifyIcon held inside the controller's own NotifyIcon member, whose
            // protected On* methods the tests raise through Call.
            get { return Icon.NotifyIcon.NotifyIcon; }
        }

        private static void Click()
        {
            // The flyout ignores a click within 100 ms of its last hide.
            Thread.Sleep(150);
            // OnClick raises the NotifyIcon's Click event, and it must run on the flyout's UI
            // thread like any real input.
            OnUi(() => Call(Tray, "OnClick", EventArgs.Empty));
        }

        /// <summary>
        /// Mono reads the modifier keys from its X11 keyboard state.
        /// </summary>
        private static void HoldAlt(bool down)
        {
            // The X11 driver's static Keyboard object holds a key_state_table byte array indexed
            // by key code, and Keys.Menu is Alt; writing 0x80 marks it held and 0 releases it. The
            // table is process wide, so a caller must release Alt in a finally block or every
            // later click reads as an Alt-click.
            var keyboard = typeof(Control).Assembly.GetType("System.Windows.Forms.XplatUIX11")
                .GetField("Keyboard", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            ((byte[]) Get(keyboard, "key_state_table"))[(int) Keys.Menu] = (byte) (down ? 0x80 : 0);
        }

        /// <summary>
        /// The name is both the controller field holding the handler delegate and the event being
        /// simulated. The allowed effect is All and the starting effect is None, so a handler that
        /// leaves Effect alone reads as a refusal; the args are returned so the caller can read
        /// that result.
        /// </summary>
        private static DragEventArgs Drag(string name, IDataObject data)
        {
            var args = new DragEventArgs(data, 0, 0, 0, DragDropEffects.All, DragDropEffects.None);
            var handler = (Delegate) Get(Icon.NotifyIcon, name);
            // DragLeave's handler is given EventArgs.Empty instead of the drag arguments.
            OnUi(() => handler.DynamicInvoke(Icon.NotifyIcon, name == "DragLeave" ? EventArgs.Empty : args));
            return args;
        }

        /// <summary>
        /// True while KeyboardHookHelper's static _hook handle is non-zero; the auto-upload tests
        /// watch it change.
        /// </summary>
        private static bool Hooked
        {
            get { return (IntPtr) Get(typeof(KeyboardHookHelper), "_hook") != IntPtr.Zero; }
        }

        // J6
        [Fact]
        public void TrayIconMenuAndClicksOpenTheFlyoutAndTheOptions()
        {
            // Index 2 of this list is "&Options", which the next line clicks; the helper then logs
            // that settings were requested.
            Assert.Equal(new[] { "Open &Lantetia", "&Help", "&Options", "&Check For Updates", "-", "E&xit" },
                Tray.ContextMenu.MenuItems.Cast<MenuItem>().Select(item => item.Text));
            WaitForMore("lantetia-local: settings requested", () => OnUi(() => Tray.ContextMenu.MenuItems[2].PerformClick()));

            // With no menu involved, one click shows the flyout and the next one hides it.
            Click();
            Assert.True(Program.MainFlyout.Visible);
            Click();
            Assert.False(Program.MainFlyout.Visible);

            // After the context menu's Popup event, the next click leaves the flyout hidden and
            // only the click after it opens it.
            OnUi(() => Call(Tray.ContextMenu, "OnPopup", EventArgs.Empty));
            Click();
            Assert.False(Program.MainFlyout.Visible);
            Click();
            Assert.True(Program.MainFlyout.Visible);
            // Hidden again so later tests start with the flyout closed.
            OnUi(Program.MainFlyout.Hide);
        }

        [Fact]
        public void AltClickPausesAndResumesAutoStreamWithTheOverlayAndTheHook()
        {
            // Turning auto-upload on sets the hook, which is asserted before Alt is held.
            ConfigHelper.AutoUpload = true;
            Assert.True(Hooked);
            HoldAlt(true);
            try
            {
                // While Alt is held, a click pauses auto-upload instead of opening the flyout,
                // removes the hook and logs the pause.
                WaitForMore("autoupload pause", Click);
                Assert.True(ConfigHelper.AutoUploadPaused);
                Assert.True(Icon.AutoUploadPaused);
                Assert.False(Hooked);
                Assert.False(Program.MainFlyout.Visible);

                WaitForMore("autoupload resume", Click);
                Assert.False(Icon.AutoUploadPaused);
                Assert.True(Hooked);
                // After the pause and resume, the controller's last notification data is still
                // "autouploadpaused".
                Assert.Equal("autouploadpaused", Get(Icon, "_notificationData"));
            }
            finally
            {
                HoldAlt(false);
                ConfigHelper.AutoUpload = false;
            }
            // Turning auto-upload off in finally also removes the hook.
            Assert.False(Hooked);
        }

        [Fact]
        public void NoticeClicksOpenTheFlyoutOrReachThePage()
        {
            // The JSON passed as the notice's data is kept by the controller, and it is set from
            // another thread, hence the wait.
            Program.JavaScriptBridge.notify("Shared", "photo.png", "is ready", "{\"id\":7}");
            Wait(() => (string) Get(Icon, "_notificationData") == "{\"id\":7}");
            OnUi(() => Call(Tray, "OnBalloonTipClicked", EventArgs.Empty));
            // A balloon click with JSON data runs a script that fires the activation event with
            // that data as an escaped JavaScript string; Scripts holds every script the flyout
            // ran.
            Assert.Contains("evt.initEvent('lantetianotificationactivate', true, true);\n                evt.data = \"{\\\"id\\\":7}\";", Scripts);

            // With the data "initial", a balloon click opens the flyout instead.
            OnUi(() => Icon.Notify("Welcome to Lantetia!", "", "initial"));
            OnUi(() => Call(Tray, "OnBalloonTipClicked", EventArgs.Empty));
            Assert.True(Program.MainFlyout.Visible);
            OnUi(Program.MainFlyout.Hide);

            // With Updated set, a new controller's Show stores an open-url action for the release
            // notes. It is a second controller, so it is built and disposed on the UI thread,
            // leaving only the program's own one.
            ConfigHelper.Updated = true;
            var updated = OnUi(() =>
            {
                var controller = new IconController();
                controller.Show();
                return controller;
            });
            Assert.Equal("{ \"action\": \"open\", \"url\": \"https://lantetia.example/release-notes\" }", Get(updated, "_notificationData"));
            OnUi(updated.Dispose);
        }

        // J7
        [Fact]
        public void DropOnTheIconShowsTheHintAndGoesToTheHelper()
        {
            var path = Path.Combine(Profile, "dropped.txt");
            // "drop" is 4 bytes, the size the drop log line reports.
            File.WriteAllText(path, "drop");
            var data = new DataObject(DataFormats.FileDrop, new[] { path });
            // A file drop is accepted with All and shows the drag tooltip; the drop itself sends
            // the file to the helper and hides the tooltip.
            Assert.Equal(DragDropEffects.All, Drag("DragEnter", data).Effect);
            Assert.True(OnUi(() => Program.DragToolTip.Visible));
            WaitForMore("drop drop file " + path + " 4 bytes", () => Drag("DragDrop", data));
            Assert.False(OnUi(() => Program.DragToolTip.Visible));
        }

        [Fact]
        public void DragIsRefusedInAttentionAndForUnknownFormats()
        {
            // In the attention state even plain text is refused and no tooltip appears; back in
            // normal, an unknown format is still refused.
            Program.JavaScriptBridge.setState("attention");
            Assert.Equal(DragDropEffects.None, Drag("DragEnter", new DataObject(DataFormats.Text, "words")).Effect);
            Assert.False(OnUi(() => Program.DragToolTip.Visible));
            Program.JavaScriptBridge.setState("normal");
            Assert.Equal(DragDropEffects.None, Drag("DragEnter", new DataObject("Custom", "x")).Effect);

            // The URL format is accepted even with an empty stream, and DragLeave hides the
            // tooltip again.
            Assert.Equal(DragDropEffects.All, Drag("DragEnter", new DataObject("UniformResourceLocatorW", new MemoryStream())).Effect);
            Drag("DragLeave", null);
            Assert.False(OnUi(() => Program.DragToolTip.Visible));
        }

        [Fact]
        public void EachStateIsDrawnIntoTheTrayIcon()
        {
            foreach (var state in new[] { "offline", "attention", "normal" })
            {
                // Each state change puts a new Icon object on the tray, so the wait compares
                // references. The loop ends on "normal", leaving the shared app in that state.
                var before = Tray.Icon;
                Program.JavaScriptBridge.setState(state);
                Wait(() => Tray.Icon != before);
            }
            Assert.Equal(IconState.Normal, Icon.IconState);
        }

        // J19
        [Fact]
        public void PrintScreenSendsTheClipboardScreenshotWhileAutoUploadIsOn()
        {
            Program.JavaScriptBridge.setAutoupload(true);
            Assert.True(Program.JavaScriptBridge.autoupload());
            Assert.True(Hooked);
            OnUi(() => Clipboard.SetText("printed screen"));
            // A 24-byte unmanaged block whose first int is the PrintScreen key code. It is passed
            // as the hook callback's last argument with code 0 and message 0x0101, then freed once
            // the log line shows up.
            var key = Marshal.AllocHGlobal(24);
            Marshal.WriteInt32(key, (int) Keys.PrintScreen);
            var line = WaitForMore("drop printscreen file", () => OnUi(() => Call(typeof(KeyboardHookHelper), "HookCallback", 0, (IntPtr) 0x0101, key)));
            Marshal.FreeHGlobal(key);
            // The clipboard text "printed screen" is 14 bytes and is saved as a generated .txt
            // file.
            Assert.EndsWith(".txt 14 bytes generated", line.TrimEnd());
            Program.JavaScriptBridge.setAutoupload(false);
            // Turning auto-upload off removes the hook again.
            Assert.False(Hooked);
        }
    }
}
