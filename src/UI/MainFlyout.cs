/*
 * A small topmost WinForms flyout that hosts a CefSharp WebView showing the Lantetia host page,
 * sizes itself to the page body and places itself next to the tray icon. Shown or hidden state
 * lives in its own _visible flag instead of the Form's. Hide moves the window off-screen, and Show
 * resizes and repositions it; both report the change to the page through a
 * 'lantetiavisibilitychange' DOM event. Notifications, thumbnails and reachability reach the page
 * by injecting scripts that dispatch custom events. Custom window messages answer terminate and
 * check requests. A failed load swaps in a local 404 page, and a five-second timer retries the
 * host.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Timers;
using System.Windows.Forms;
using CefSharp;
using CefSharp.WinForms;
using Lantetia.Core;
using Lantetia.Helpers;
using RestSharp;
using RestSharp.Serialization.Json;

namespace Lantetia.UI
{
    public class MainFlyout : Form, ILoadHandler
    {
        /// <summary>
        /// Every hit test on the form's own window is answered with HTBORDER, the code for a border
        /// that offers no sizing, overriding whatever the base handler returned.
        /// </summary>
        private const int WM_NCHITTEST = 0x84;
        private const int HTBORDER = 0x12;
        const int WM_USER = 0x0400;
        /// <summary>
        /// Custom message asking the app to quit; the reply is WMPTR_NOW when it exits at once, or
        /// WMPTR_WAIT when it refuses.
        /// </summary>
        const int WM_PLEASE_TERMINATE = WM_USER + 1;
        const int WMPTR_NOW = 0;
        const int WMPTR_WAIT = 1;
        /// <summary>
        /// Custom message asking for status; the reply is WMC_OK while Program.Working is true and
        /// WMC_NOT_OK otherwise.
        /// </summary>
        const int WM_CHECK = WM_USER + 2;
        const int WMC_NOT_OK = 0;
        const int WMC_OK = 1;

        /// <summary>
        /// Read by the WM_PLEASE_TERMINATE handler: while true, terminate requests are answered
        /// with WAIT.
        /// </summary>
        private bool _busy;
        public bool Busy
        {
            get { return _busy; }
            set { _busy = value; }
        }


        /// <summary>
        /// The base handler runs first, so for the three handled messages the switch replaces
        /// m.Result; every other message keeps the base result.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);

            switch (m.Msg)
            {
                case WM_NCHITTEST:
                    m.Result = (IntPtr)HTBORDER;
                    break;

                case WM_PLEASE_TERMINATE:
                    // Visible here is this class's flag, not Form.Visible, because the window
                    // itself stays shown off-screen; a flyout that is busy or on screen refuses to
                    // quit.
                    if (_busy || Visible)
                    {
                        m.Result = (IntPtr)WMPTR_WAIT;
                        return;
                    }
                    m.Result = (IntPtr)WMPTR_NOW;
                    // m.Result is set before exiting so the sender still gets the NOW reply.
                    Application.Exit();
                    break;

                case WM_CHECK:
                    if (Program.Working)
                    {
                        m.Result = (IntPtr)WMC_OK;
                    }
                    else
                    {
                        m.Result = (IntPtr)WMC_NOT_OK;
                    }
                    break;
            }
        }

        private void MainFlyout_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Only a user close is cancelled and turned into a hide, which keeps the form and its
            // browser alive; closes for any other reason go through.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                // Resolves to this class's Hide, so the window is moved off-screen rather than
                // hidden by WinForms.
                Hide();
            }

            
        }
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        /// <summary>
        /// Designer setup; it also wires the Deactivate and FormClosing handlers, which give the
        /// flyout its hide-on-blur and hide-on-close behaviour.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // MainFlyout
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(284, 262);
            this.ControlBox = false;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Name = "MainFlyout";
            this.ShowInTaskbar = false;
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.TopMost = true;
            this.Deactivate += new System.EventHandler(this.MainFlyout_Deactivate);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainFlyout_FormClosing);
            this.ResumeLayout(false);

        }

        public void PickFile()
        {
            var dialog = new OpenFileDialog
                             {
                                 Multiselect = true,
                                 Filter = "All Files (*.*)|*.*",
                                 FilterIndex = 1,
                                 RestoreDirectory = true
                             };
            
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                // Every selected path is passed together in one Drop call; a cancelled dialog
                // drops nothing.
                NodeProcess.Drop(dialog.FileNames, "filepicker", "file", false, false, false);
            }
            dialog.Dispose();
        }

        public void NotificationClicked(string data)
        {
            // RestSharp's JsonSerializer hands on a string that looks like JSON unquoted, so the
            // string is serialized by its SimpleJson directly.
            data = SimpleJson.SerializeObject(data);
            // The serialized value is a quoted JavaScript string literal, so it lands in evt.data
            // as a string.
            _webView.ExecuteScript(@"(function() {
                var evt = document.createEvent('Events');
                evt.initEvent('lantetianotificationactivate', true, true);
                evt.data = " + data + @";
                document.dispatchEvent(evt);
            })();");
        }



        internal void ThumbnailReady(string thumbnail, string path)
        {
            var serializer = new JsonSerializer();
            // Builds a {thumbnail, url} JSON object that the script below embeds directly as the
            // event's data.
            var payload = serializer.Serialize(new {
                thumbnail = thumbnail,
                url = path
            });
            _webView.ExecuteScript(@"(function() {
                var evt = document.createEvent('Events');
                evt.initEvent('lantetiathumbnail', true, true);
                evt.data = " + payload + @";
                document.dispatchEvent(evt);
            })();");
        }

        /// <summary>
        /// With PreserveSig false, a failing HRESULT becomes an exception and the native out value
        /// is returned as the bool.
        /// </summary>
        [DllImport("dwmapi.dll", EntryPoint = "DwmIsCompositionEnabled", PreserveSig = false)]
        public static extern bool DwmIsCompositionEnabled();

        private void PositionOffScreen()
        {
            // A spot far outside normal monitor layouts, so the window stays shown but out of
            // view.
            Location = new Point(-9001, -9001);
        }

        private void Reposition()
        {
            int padding;
            // Version 6 and later have the desktop window manager; on earlier systems dwmapi.dll
            // is absent, so DwmIsCompositionEnabled is only called here.
            if (Environment.OSVersion.Version.Major >= 6)
            {
                if (DwmIsCompositionEnabled())
                {
                    padding = 8; // not sure why this is here... but it makes it snap to a difference place than otherwise.
                    FormBorderStyle = FormBorderStyle.Sizable;
                }
                else
                {
                    padding = 0;
                    FormBorderStyle = FormBorderStyle.FixedSingle;
                }
            }
            else
            {
                padding = 0;
                FormBorderStyle = FormBorderStyle.None;
            }

            Point? location = Program.IconController.NotifyIcon?.GetLocation();
            if (location != null)
            {
                // if there is some way to determine if the notifyicon is placed in the "notification space" thing, then we could move ourselves 
                // to the other place on the screen...
                var point = location.Value;
                // WorkingArea is the primary display minus the taskbar and other docked bars.
                var screen = SystemInformation.WorkingArea;

                // The form is centred on the icon and then clamped into the working area. Example:
                // icon at (1900,1060), form 300x400, working area 0,0 to 1920,1040, padding 8:
                // x=1750, and since 2050>1920, x=1612; y=860, and since 1260>1040, y=632.
                var x = (point.X - Width/2);
                var y = (point.Y - Height/2);

                if (x < screen.Left)
                {
                    x = screen.Left + padding;
                }

                // The right and bottom clamps run after the left and top ones, so a form larger
                // than the working area ends up aligned to the right and bottom edges.
                if (x + Width > screen.Right)
                {
                    x = screen.Right - Width - padding;
                }

                if (y < screen.Top)
                {
                    y = screen.Top + padding;
                }

                if (y + Height > screen.Bottom)
                {
                    y = screen.Bottom - Height - padding;
                }

                Location = new Point(x, y);
            }
            else
            {
                // I'm not sure why there's a few pixels I'm having to add here, but it puts me at the bottom right all times...
                var screen = SystemInformation.WorkingArea;

                // Without an icon location, the form is placed at the bottom right, shifted a
                // further 60 pixels left.
                int x = screen.Left + screen.Width - Width - padding - 60;
                int y = screen.Top + screen.Height - Height - padding;

                Location = new Point(x, y);
            }
        }

        public void ReachabilityChanged(Reachability reachability)
        {
            var serializer = new JsonSerializer();
            // Serializing the string yields a quoted literal that can be pasted into the script;
            // document.lantetiaReachability is set before the event fires so listeners can read
            // it.
            var reachabilityString = serializer.Serialize(ReachabilityToString(reachability));
            _webView.ExecuteScript(@"(function() {
                document.lantetiaReachability = " + reachabilityString + @";
                var evt = document.createEvent('Events');
                evt.initEvent('lantetiareachabilitychange', true, true);
                document.dispatchEvent(evt);
            })();");
        }

        private static string ReachabilityToString(Reachability reachability)
        {
            switch (reachability)
            {
                case Reachability.Wifi:
                    return "wifi";
                case Reachability.Wwan:
                    return "wwan";
                case Reachability.Offline:
                    return "offline";
                // Any enum value not listed maps to "unknown".
                default:
                    return "unknown";
            }
        }

        private void InitReachability()
        {
            ReachabilityChanged(ReachabilityHelper.Reachability);
        }




        public double DevicePixelRatio
        {
            get
            {
                // 96 DPI is the 1.0 baseline, so 120 DPI gives 1.25 and 144 gives 1.5.
                using (var graphics = CreateGraphics())
                    return graphics.DpiX/96.0;
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread. It reads the page body's CSS width and height, giving each
        /// script 300 ms, and multiplies them by the DPI ratio to get device pixels. Any exception,
        /// such as a timeout or a non-numeric result, falls back to the last SizeTo size or the
        /// WebView's contents size.
        /// </summary>
        private void CalculateSize(object stateInfo)
        {
            var ratio = DevicePixelRatio;
            try
            {
                var width = Convert.ToDouble(_webView.EvaluateScript(@"(function() {
                    if (window.document && document.body) {
                        var bounding = document.body.getBoundingClientRect();
                        if (bounding) {
                            return bounding.width;
                        } else {
                            return document.body.clientWidth;
                        }
                    } else {
                        return 0;
                    }
                })()", TimeSpan.FromMilliseconds (300))) * ratio;
                var height = Convert.ToDouble(_webView.EvaluateScript(@"(function() {
                    if (window.document && document.body) {
                        var bounding = document.body.getBoundingClientRect();
                        if (bounding) {
                            return bounding.height;
                        } else {
                            return document.body.clientHeight;
                        }
                    } else {
                        return 0;
                    }
                })()", TimeSpan.FromMilliseconds (300))) * ratio;
                // Form properties are changed only on the UI thread. ClientSize is set before
                // Reposition because Reposition reads Width and Height.
                BeginInvoke(new MethodInvoker(() =>
                {
                    ClientSize = new Size((int)width, (int)height);
                    Reposition();
                }));
            }
            catch (Exception)
            {
                BeginInvoke(new MethodInvoker(() =>
                {
                    ClientSize = _lastSize ?? new Size(_webView.ContentsWidth, _webView.ContentsHeight);
                    Reposition();
                }));
            }
        }

        public void SizeToFit()
        {
            // Does nothing before the browser exists or while hidden; the measuring is queued so
            // the script timeouts never block the UI thread.
            if (_webView.IsBrowserInitialized && Visible)
            {
                ThreadPool.QueueUserWorkItem(CalculateSize);
            }
        }


        /// <summary>
        /// Device-pixel size from the most recent SizeTo call; it stays null until the first call
        /// and is used as CalculateSize's fallback.
        /// </summary>
        private Size? _lastSize = null;
        /// <summary>
        /// Takes a size in CSS pixels, for example 320x480 at ratio 1.25 becomes 400x600. It
        /// resizes at once only while shown but always records the size.
        /// </summary>
        public void SizeTo(int width, int height)
        {
            var ratio = DevicePixelRatio;
            if (Visible)
            {
                ClientSize = new Size((int)(width * ratio), (int)(height * ratio));
                Reposition();
            }
            _lastSize = new Size((int) (width*ratio), (int) (height*ratio));
        }

        /// <summary>
        /// Local time of the most recent Hide, set after the page has been notified.
        /// </summary>
        public DateTime HideTime { get; private set; }

        private void InitVisibility()
        {
            // Sets webkitHidden once per completed load; it is separate from the lantetiaHidden
            // flag that Hide and Show maintain.
            _webView.ExecuteScript(@"(function() {document.webkitHidden = true;})();");
        }

        /// <summary>
        /// Hides Form.Hide without calling it, so the window keeps its handle and stays shown
        /// off-screen. The guard matters because the constructor calls this before the browser is
        /// initialized.
        /// </summary>
        public void Hide()
        {
            LogHelper.Info("hide", location: LogLocation.LocalAndRemote);
            _visible = false;
            PositionOffScreen();
            if (_webView.IsBrowserInitialized)
            {
                _webView.ExecuteScript(@"(function() {document.lantetiaHidden = true;var evt = document.createEvent('Events');evt.initEvent('lantetiavisibilitychange', true, true);document.dispatchEvent(evt);})();");
            }

            HideTime = DateTime.Now;
        }


        /// <summary>
        /// Show never moves the window itself: it becomes visible only when the queued
        /// CalculateSize calls Reposition, so before the browser is initialized it stays
        /// off-screen.
        /// </summary>
        public void Show()
        {
            LogHelper.Info("show", location: LogLocation.LocalAndRemote);
            _visible = true;

            SizeToFit();
            if (_webView.IsBrowserInitialized)
            {
                _webView.ExecuteScript(@"(function() {document.lantetiaHidden = false;var evt = document.createEvent('Events');evt.initEvent('lantetiavisibilitychange', true, true);document.dispatchEvent(evt);})();");
            }
        }

        private bool _visible = false;

        /// <summary>
        /// Hides Control.Visible, so code in this class that reads Visible (WndProc, SizeToFit,
        /// SizeTo) sees the _visible flag, and setting it routes to Show or Hide.
        /// </summary>
        public bool Visible
        {
            get
            {
                return _visible;
            }
            set
            {
                if (value)
                {
                    Show();
                }
                else
                {
                    Hide();
                }
            }
        }

        /// <summary>
        /// The order matters: the web view needs the form's controls, Hide marks the flyout hidden
        /// and off-screen, and base.Show then really shows the window at that off-screen spot.
        /// </summary>
        public MainFlyout()
        {
            LogHelper.Debug("Creating Main Flyout");
            InitializeComponent();
            InitializeWebView();
            Hide();
            base.Show();
        }

        

        /// <summary>
        /// While true, losing focus does not hide the flyout.
        /// </summary>
        private bool _sticky = false;

        public bool Sticky
        {
            get { return _sticky; }
            set { _sticky = value; }
        }



        private void MainFlyout_Deactivate(object sender, EventArgs e)
        {
            if (!_sticky)
            {
                Hide();
            }
        }

        private WebView _webView;

        private void InitializeWebView()
        {
            LogHelper.Debug("Creating WebView");
            // Turns off GPU acceleration, Java and plugins for the embedded browser.
            var settings = new BrowserSettings
                               {
                                   Accelerated2dCanvasDisabled = true,
                                   AcceleratedCompositingEnabled = false,
                                   AcceleratedFiltersDisabled = true,
                                   AcceleratedLayersDisabled = true,
                                   AcceleratedPaintingDisabled = true,
                                   AcceleratedPluginsDisabled = true,
                                   JavaDisabled = true,
                                   PluginsDisabled = true,
                                   WebGlDisabled = true
                               };
            _webView = new WebView(ConfigHelper.LantetiaHost + "/", settings)
                           {
                               Dock = DockStyle.Fill
                           };
            _webView.PropertyChanged += webView_PropertyChanged;
            // Load failures come back to this form through ILoadHandler.OnLoadError.
            _webView.LoadHandler = this;
            Controls.Add(_webView);

            // The timer keeps its default auto-reset, so it fires every five seconds on a
            // thread-pool thread for as long as it runs; only this local refers to it.
            var retryTimer = new System.Timers.Timer(5000);
            retryTimer.Elapsed += retryTimer_Elapsed;
            retryTimer.Start();
        }

        private void webView_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Runs each time a load finishes, including loads of the local 404 page.
            if (e.PropertyName == "IsLoading" && !_webView.IsLoading)
            {
                var directory = Path.GetDirectoryName (Application.ExecutablePath);

                if (directory != null && _webView.Address != "file:///" + Path.Combine(directory, @"Resources\404.html").Replace('\\', '/'))
                {
                    Invoke(new MethodInvoker(() => Program.IconController.Show()));
                }

                // Invoke runs the page setup on the UI thread, after every completed load.
                Invoke(new MethodInvoker(() =>
                                             {
                                                 InitVisibility();
                                                 InitReachability();
                                                 InitHiDPI();
                                             }));
            }
        }

        private void InitHiDPI()
        {
            // Invariant culture keeps the decimal point, so 1.25 is never written as "1,25", which
            // would break the injected script.
            var cratio = DevicePixelRatio.ToString(CultureInfo.InvariantCulture);
            _webView.ExecuteScript(@"(function(){
                document.body.parentNode.className += ' hidpi'; 
                document.body.parentNode.style.zoom = " + cratio + @";
                window.devicePixelRatio = " + cratio + @";
                var style = document.createElement('style');
                style.innerText = 'input[type=checkbox] { -webkit-transform: scale(" + cratio + @"); }';
                document.head.appendChild(style);
            })()");
        }

        public void Inspect()
        {
            _webView.ShowDevTools();
        }

        bool ILoadHandler.OnLoadError(IWebBrowser browser, string url, int errorCode, ref string errorText)
        {
            // Loads the bundled 404 page when the executable's folder is known. _failed is set in
            // every case so the timer retries the host.
            var directory = Path.GetDirectoryName(Application.ExecutablePath);
            if (directory != null)
            {
                var file = Path.Combine(directory, @"Resources\404.html");
                browser.Load(file);
            }
            _failed = true;
            return true;
        }

        private bool _failed;

        private void retryTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // A retry that fails again sets _failed again through OnLoadError, so the host is
            // retried about every five seconds until a load succeeds.
            if (_failed)
            {
                _failed = false;
                _webView.Load(ConfigHelper.LantetiaHost + "/");
            }
        }
    }
}
