// Stand-in for CefSharp's WinForms browser control. It fetches the page over HTTP, or reads the
// file, and reports the load as a browser does; no page is rendered and no JavaScript runs, so
// each script handed to it is written to standard output.
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;

namespace CefSharp.WinForms
{
    public class WebView : Control, IWebBrowser, INotifyPropertyChanged
    {
        private readonly string _startAddress;
        private int _loadCount;
        private string _source;

        public event PropertyChangedEventHandler PropertyChanged;

        public WebView(string address, BrowserSettings settings)
        {
            _startAddress = address;
        }

        public bool IsBrowserInitialized { get; private set; }
        public string Address { get; private set; }
        public bool IsLoading { get; private set; }
        public ILoadHandler LoadHandler { get; set; }
        public int ContentsWidth { get { return Width; } }
        public int ContentsHeight { get { return Height; } }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            if (!IsBrowserInitialized)
            {
                IsBrowserInitialized = true;
                Load(_startAddress);
            }
        }

        public void Load(string url)
        {
            // A local path becomes a file address, with its separators turned to '/'.
            Address = Path.IsPathRooted(url) ? "file:///" + url.Replace('\\', '/') : url;
            var load = Interlocked.Increment(ref _loadCount);
            ThreadPool.QueueUserWorkItem(state => Fetch(url, load));
        }

        private void Fetch(string url, int load)
        {
            SetLoading(true);
            try
            {
                using (var client = new WebClient())
                {
                    _source = Path.IsPathRooted(url) ? File.ReadAllText(url) : client.DownloadString(url);
                }
            }
            catch (Exception e)
            {
                var errorText = e.Message;
                if (LoadHandler != null)
                {
                    LoadHandler.OnLoadError(this, url, -2, ref errorText);
                }
            }
            // A load that the error handler replaced with another one does not end the loading.
            if (load == _loadCount)
            {
                SetLoading(false);
            }
        }

        private void SetLoading(bool loading)
        {
            IsLoading = loading;
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs("IsLoading"));
            }
        }

        public void ExecuteScript(string script)
        {
            Console.WriteLine("ExecuteScript: " + script);
        }

        public object EvaluateScript(string script, TimeSpan timeout)
        {
            throw new NotSupportedException("no JavaScript engine in the browser stand-in");
        }

        public void ShowDevTools()
        {
            Console.WriteLine("DevTools: " + Address + "\n" + _source);
        }
    }
}
