using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using CefSharp.WinForms;
using Lantetia.Helpers;
using Lantetia.UI;
using Xunit;
using static Lantetia.Tests.RunningApp;

namespace Lantetia.Tests
{
    [Collection("app")]
    public class FlyoutTests
    {
        private static MainFlyout Flyout
        {
            get { return Program.MainFlyout; }
        }

        private static IntPtr Send(int message)
        {
            return OnUi(() =>
            {
                var args = new object[] { Message.Create(Flyout.Handle, message, IntPtr.Zero, IntPtr.Zero) };
                Call(Flyout, "WndProc", args);
                return ((Message) args[0]).Result;
            });
        }

        // J4
        [Fact]
        public void FlyoutShowsTheOfflinePageOnALoadErrorThenLoadsTheHelperAgain()
        {
            var webView = (WebView) Get(Flyout, "_webView");
            var page = ConfigHelper.LantetiaHost + "/";
            Assert.Equal(page, webView.Address);
            var loads = Regex.Matches(Scripts, "webkitHidden = true").Count;

            webView.Load("http://localhost:1/");
            Wait(() => webView.Address == "file:///" + Path.Combine(AppFolder, "Resources/404.html"));
            Wait(() => webView.Address == page && !webView.IsLoading, 15);
            Wait(() => Regex.Matches(Scripts, "webkitHidden = true").Count >= loads + 2);
            Assert.Contains("window.devicePixelRatio = 1;", Scripts);
        }

        [Fact]
        public void ShownFlyoutTakesItsSizeAtTheBottomRightAndHidesOffScreen()
        {
            OnUi(() =>
            {
                Flyout.Show();
                Flyout.SizeTo(300, 200);
            });
            var area = SystemInformation.WorkingArea;
            Func<Point> expected = () =>
            {
                var padding = Flyout.FormBorderStyle == FormBorderStyle.Sizable ? 8 : 0;
                return new Point(area.Right - Flyout.Width - padding - 60, area.Bottom - Flyout.Height - padding);
            };
            Wait(() => OnUi(() => Flyout.ClientSize == new Size(300, 200) && Flyout.Location == expected()));
            OnUi(Flyout.Hide);
            Assert.Equal(new Point(-9001, -9001), OnUi(() => Flyout.Location));
        }

        [Fact]
        public void TerminateRequestWaitsWhileBusyOrVisibleAndCheckAnswersOk()
        {
            Flyout.Busy = true;
            Assert.Equal((IntPtr) 1, Send(0x0401));
            Flyout.Busy = false;
            OnUi(Flyout.Show);
            Assert.Equal((IntPtr) 1, Send(0x0401));
            OnUi(Flyout.Hide);
            Assert.Equal((IntPtr) 1, Send(0x0402));
        }

        [Fact]
        public void FlyoutHidesWhenItLosesFocusUnlessStickyAndAUserCloseOnlyHidesIt()
        {
            Flyout.Sticky = true;
            OnUi(() =>
            {
                Flyout.Show();
                Call(Flyout, "OnDeactivate", EventArgs.Empty);
            });
            Assert.True(Flyout.Visible);
            Flyout.Sticky = false;
            OnUi(() => Call(Flyout, "OnDeactivate", EventArgs.Empty));
            Assert.False(Flyout.Visible);

            OnUi(() =>
            {
                Flyout.Show();
                Flyout.Close();
            });
            Assert.False(Flyout.Visible);
            Assert.False(Flyout.IsDisposed);
        }

        // J9
        [Fact]
        public void PickedFilesGoToTheHelper()
        {
            var path = Path.Combine(Profile, "picked.txt");
            File.WriteAllText(path, "pick");
            WaitForMore("drop filepicker file " + path + " 4 bytes", () =>
            {
                Flyout.BeginInvoke((MethodInvoker) Flyout.PickFile);
                Form dialog = null;
                Wait(() => (dialog = OnUi(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Open"))) != null);
                OnUi(() =>
                {
                    dialog.Controls.OfType<ComboBox>().First(c => c.GetType() == typeof(ComboBox) && c.Text == "").Text = path;
                    dialog.Controls.OfType<Button>().First(b => b.Text == "Open").PerformClick();
                });
            });
        }
    }
}
