using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Timers;
using System.Windows.Forms;
using Lantetia.Helpers;
using RestSharp;
using RestSharp.Serialization.Json;
using Timer = System.Timers.Timer;

namespace Lantetia.Core
{
    /// <summary>
    /// Supervises the bundled lantetia-node helper and is the only route by which dropped items,
    /// settings and focus requests reach it over local HTTP. In DevMode nothing is started, so the
    /// instance holds no process and no ping timer.
    /// </summary>
    public class NodeProcess : IDisposable
    {
        /// <summary>
        /// Shared by every static call. It is built once in the static constructor from
        /// ConfigHelper.LantetiaHost, so a later change to that host is never picked up here.
        /// </summary>
        private static readonly RestClient RestClient;

        private Process _process;
        private Timer _pingTimer;
        private readonly string _directory;
        private string _appData;
        private string _appDataLantetia;
        /// <summary>
        /// Static, so the most recent StartProcess replaces it for every reader. It starts at zero
        /// and gets its first count when the helper prints READY.
        /// </summary>
        private static System.Threading.Semaphore _waitSemaphore;

        static NodeProcess()
        {
            RestClient = new RestClient(ConfigHelper.LantetiaHost+"/");
        }

        /// <summary>
        /// Each path becomes one JSON element, and all of them share the same source, type and
        /// flags. With sync false the request is fired and its response discarded, so a failed drop
        /// is never reported to the caller.
        /// </summary>
        public static void Drop(string[] paths, string source="drop", string type="file", bool screenshot=false, bool generated=false, bool sync=false)
        {
            LogHelper.Debug("Drop", null, LogLocation.Local);
            var jsonObj = paths.Select(path => new
            {
                path,
                source,
                type,
                screenshot,
                generated
            });
            var request = new RestRequest("/drop", Method.POST);
            request.RequestFormat = DataFormat.Json;
            // Every request to the helper carries ConfigHelper.LantetiaHost as its Origin, so the
            // helper sees the same origin on all of them.
            request.AddHeader("Origin", ConfigHelper.LantetiaHost);
            request.AddBody(jsonObj);
            // Synchronous mode blocks the caller until the helper answers. Use it where the
            // process may exit straight after the drop.
            if (sync)
            {
                RestClient.Execute(request);
                return;
            }
            RestClient.ExecuteAsync(request, delegate(IRestResponse res) {});
        }

        /// <summary>
        /// The formats are checked in priority order, and only the first one present is sent. A
        /// clipboard holding both files and text sends the files only.
        /// </summary>
        public static void DropFromDataObject(IDataObject data, string source="paste", bool screenshot = false)
        {
            LogHelper.Debug("DropFromDataObject", null, LogLocation.Local);
            // if files were copied
            if (data.GetDataPresent(DataFormats.FileDrop))
            {
                var files = (string[])data.GetData(DataFormats.FileDrop);
                Drop(files, source, "file"); // do not set screenshot because could have been a file in the clipboard 
                return;
            }

            // if a bitmap was copied
            if (data.GetDataPresent(DataFormats.Bitmap))
            {
                var bitmap = (Bitmap)data.GetData(DataFormats.Bitmap);
                // The bitmap is written to a fresh temp PNG, because the helper takes paths, not
                // pixel data.
                var path = GetTempFile("png");
                bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png);
                bitmap.Dispose();
                Drop(new[] { path }, source, "file", screenshot);
                return;
            }

            // if a url was copied
            if (data.GetDataPresent("UniformResourceLocatorW"))
            {
                var stream = (MemoryStream)data.GetData("UniformResourceLocatorW");
                if (stream != null)
                {
                    // The whole stream is read from its current position, on the assumption that
                    // the position is zero. The data is UTF-16, so the first line holds the URL
                    // and any other lines are ignored.
                    var bytes = new byte[stream.Length];
                    stream.Read(bytes, 0, (int)stream.Length);
                    var strings = Encoding.Unicode.GetString(bytes).Split('\n');
                    if (strings.Length > 0)
                    {
                        // The trailing NULs come from the fixed-size clipboard buffer. Without
                        // this trim the URL would carry terminator characters.
                        strings[0] = strings[0].TrimEnd('\0');
                        Drop(new[] { strings[0] }, source, "url");
                        return;
                    }
                }
            }

            // if text was copied
            if (data.GetDataPresent(DataFormats.Text))
            {
                var text = (string)data.GetData(DataFormats.Text);
                var trimmed = text.Trim();
                Uri uri;
                // Only http, https and lantetia URIs are sent as links. Any other text, including
                // a file: URI, is saved to a temp .txt file and sent with the generated flag.
                if (Uri.TryCreate(trimmed, UriKind.Absolute, out uri) && (uri.Scheme == "http" || uri.Scheme == "https" || uri.Scheme == "lantetia"))
                {
                    Drop(new[] { trimmed }, source, "url");
                }
                else
                {
                    var path = GetTempFile("txt");
                    File.WriteAllText(path, text);
                    Drop(new[] {path}, source, "file", false, true);
                }
            }
        }

        public static string GetTempFile(string extension)
        {
            // Dots are stripped from the random name so that the only dot is the one before the
            // extension. An example result is %TEMP%\lantetia-ab12cd34efg.png.
            return Path.Combine(Path.GetTempPath(), "lantetia-" + (Path.GetRandomFileName().Replace(".", "")) + "." + extension);
        }

        public void Settings()
        {
            var request = new RestRequest("/settings", Method.POST);
            request.AddHeader("Origin", ConfigHelper.LantetiaHost);
            RestClient.Execute(request);
        }

        public static void ActivateOtherInstance()
        {
            // This uses a new client rather than the shared one. It runs when another instance
            // already owns the helper, and the static RestClient may not have been set up.
            var simpleClient = new RestClient(ConfigHelper.LantetiaHost + "/");
            var request = new RestRequest("/display/focus", Method.POST);
            request.AddHeader("Origin", ConfigHelper.LantetiaHost);
            simpleClient.Execute(request);
        }

        /// <summary>
        /// The directory is always set, even in DevMode, but the helper is only launched outside
        /// DevMode.
        /// </summary>
        public NodeProcess()
        {
            _directory = Path.GetDirectoryName(Application.ExecutablePath);
            if (ConfigHelper.DevMode)
            {
                return;
            }

            // create ping timer
            CreatePingTimer();

            // start node process
            Start();
        }

        private void CreatePingTimer()
        {
            // The helper is checked every 5 s. If it has exited it is restarted; otherwise it is
            // sent a PING line on stdin.
            _pingTimer = new Timer(5000);
            _pingTimer.Elapsed += pingTimer_Elapsed;
            _pingTimer.Start();
        }

        private void pingTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (ConfigHelper.DevMode)
            {
                return;
            }
            try
            {
                // This runs on a thread-pool thread. The restart is marshalled to the UI thread so
                // that Start never runs in parallel with other UI-thread work on _process. The
                // timer is stopped until that restart has run, so only one is queued.
                if (_process.HasExited)
                {
                    _pingTimer.Stop();
                    Program.MainFlyout.BeginInvoke((MethodInvoker)delegate
                    {
                       Start();           
                       _pingTimer.Start();
                    });
                }
                else
                {
                    // A write to a dead pipe throws here, and the catch below logs it. The next
                    // tick sees HasExited and restarts the helper.
                    _process.StandardInput.Write("PING\n");
                }
            }
            catch
            {
                LogHelper.Error("ping failed");
            }
        }

        /// <summary>
        /// The order matters. Stale helpers are killed first, so only one helper ends up running.
        /// The environment and ca.pem must be ready before StartProcess, because the child reads
        /// them at launch.
        /// </summary>
        private void Start()
        {
            KillExistingNodeProcesses();
            CreateNodeProcess();
            SetupEnvironmentVariables();
            SetupRootCAs();
            SetupEvents();
            StartProcess();
        }

        private static void KillExistingNodeProcesses()
        {
            LogHelper.Debug("Checking for existing Lantetia node processes.", null, LogLocation.Local);
            // This matches any process named lantetia-node, including ones started by other
            // instances or users, where this process has the rights to kill them.
            var lantetiaNodeProcesses = Process.GetProcessesByName("lantetia-node");
            foreach (var process in lantetiaNodeProcesses)
            {
                try
                {
                    LogHelper.Debug("Killing process.", null, LogLocation.Local);
                    process.Kill();
                }
                catch
                {
                    LogHelper.Error("Killing process.");
                }
            }
        }

        private void CreateNodeProcess()
        {
            LogHelper.Debug("Creating Lantetia node process", null, LogLocation.Local);
            if (_process != null)
            {
                _process.Dispose();
            }
            _process = new Process
            {
                StartInfo =
                {
                    FileName = _directory + "\\lantetia-node.exe",
                    Arguments = "index.js",
                    WorkingDirectory = _directory + "\\local",
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    RedirectStandardInput = true
                },
                EnableRaisingEvents = true
            };
        }

        private void SetupEnvironmentVariables()
        {
            LogHelper.Debug("Setting up environment variables", null, LogLocation.Local);
            _process.StartInfo.EnvironmentVariables["NODE_PATH"] = "lib";
            _process.StartInfo.EnvironmentVariables["NODE_ENV"] = "production";
            _process.StartInfo.EnvironmentVariables["LANTETIA_VERSION"] = ConfigHelper.FullVersionString;
            SetupLantetiaAppDataEnvironmentVariable();
            SetupLantetiaProxyEnvironmentVariable();
            SetupDebugEnvironmentVariable();
        }

        private void SetupLantetiaProxyEnvironmentVariable()
        {
            LogHelper.Debug("Setting up Node process proxy environment variable", null, LogLocation.Local);
            var proxyInfo = ProxyHelper.GetProxyInfo();
            var serializer = new JsonSerializer();
            var serialized = serializer.Serialize(proxyInfo);
            // A LANTETIA_PROXY already set in this process's environment takes precedence over the
            // detected system proxy.
            _process.StartInfo.EnvironmentVariables["LANTETIA_PROXY"] = Environment.GetEnvironmentVariable("LANTETIA_PROXY") ?? serialized;
        }

        private void SetupLantetiaAppDataEnvironmentVariable()
        {
            LogHelper.Debug("Setting up Node process AppData path environment variable", null, LogLocation.Local);
            var appData = Environment.GetEnvironmentVariable("APPDATA");
            var localAppData = Environment.GetEnvironmentVariable("LOCALAPPDATA");
            // If the executable lives under APPDATA (the roaming profile), the roaming folder is
            // used. Otherwise, including when APPDATA is unset, LOCALAPPDATA is used.
            _appData = appData != null && _directory.StartsWith(appData) ? appData : localAppData;
            _appDataLantetia = Path.Combine(_appData, "Lantetia");
            _process.StartInfo.EnvironmentVariables["LANTETIA_APPDATA"] = _appData;
            _process.StartInfo.EnvironmentVariables["LANTETIA_SUPPORT_DIR"] = _appDataLantetia;
            // The directory must exist before SetupRootCAs writes ca.pem into it. That is why this
            // step runs earlier in Start.
            Directory.CreateDirectory(_appDataLantetia);
        }

        /// <summary>
        /// Appends one PEM block, preceded by the issuer name as a label line. The Base64 line
        /// breaks are converted to LF so the whole file uses \n.
        /// </summary>
        public static void WriteCertificate(StringBuilder builder, X509Certificate2 certificate)
        {
            builder.Append(certificate.IssuerName.Name);
            builder.Append("\n");
            builder.Append("-----BEGIN CERTIFICATE-----\n");
            builder.Append(Convert.ToBase64String(certificate.Export(X509ContentType.Cert), Base64FormattingOptions.InsertLineBreaks).Replace("\r\n","\n"));
            builder.Append("\n");
            builder.Append("-----END CERTIFICATE-----\n\n");
        }

        private void SetupRootCAs()
        {
            var cafile = new StringBuilder();
            // Only the CurrentUser Root store is exported, and the file is rewritten on every
            // start. An empty store yields an empty ca.pem.
            var root = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            root.Open(OpenFlags.ReadOnly);
            foreach (var cert in root.Certificates)
            {
                WriteCertificate(cafile, cert);
            }
            File.WriteAllText(Path.Combine(_appDataLantetia, "ca.pem"), cafile.ToString());
        }

        private void SetupDebugEnvironmentVariable()
        {
            var debug = Environment.GetEnvironmentVariable("DEBUG");
            if (debug != null)
            {
                _process.StartInfo.EnvironmentVariables["DEBUG"] = debug;
            }
        }

        private void SetupEvents()
        {
            _process.ErrorDataReceived += process_ErrorDataReceived;
            _process.OutputDataReceived += process_OutputDataReceived;
        }

        private void StartProcess()
        {
            LogHelper.Debug("Starting Lantetia node process", null, LogLocation.Local);
            // A new semaphore with count 0 and maximum 1 is created on each start. WaitUntilReady
            // therefore blocks until this helper prints READY, not an earlier one.
            if (_waitSemaphore != null)
            {
                _waitSemaphore.Dispose();
            }
            _waitSemaphore = new System.Threading.Semaphore(0, 1);
            _process.Start();
            _process.BeginErrorReadLine();
            _process.BeginOutputReadLine();
        }

        /// <summary>
        /// Waits at most 5 s. On success the count is released again, so later callers return at
        /// once while the helper stays ready.
        /// </summary>
        public void WaitUntilReady()
        {
            if (_waitSemaphore != null)
            {
                LogHelper.Debug("waiting lantetia-local", null, LogLocation.Local);
                if (_waitSemaphore.WaitOne(5000, true))
                {
                    LogHelper.Debug("done waiting lantetia-local", null, LogLocation.Local);
                    _waitSemaphore.Release();
                }
                else
                {
                    LogHelper.Warn("lantetia-local timed out");
                }
            }
        }

        private void process_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            var data = e.Data;
            if (data == null)
            {
                return;
            }
            // Stdout lines use the form "KEYWORD message". The single character after the keyword
            // is skipped, so a bare "INFO" with nothing after it would throw from Substring.
            if (data.StartsWith("READY"))
            {
                LogHelper.Info("lantetia-local ready");
                // A second READY from the same process, with the count already at 1, would exceed
                // the maximum of 1 and throw SemaphoreFullException.
                if (_waitSemaphore != null)
                {
                    _waitSemaphore.Release();
                }
            }
            else if (data.StartsWith("INFO"))
            {
                LogHelper.Debug("lantetia-local: " + data.Substring(("INFO".Length) + 1), null, LogLocation.Local);
            }
            else if (data.StartsWith("LOG"))
            {
                LogHelper.Info("lantetia-local: " + data.Substring("LOG".Length + 1), null, LogLocation.Local);
            }
            else if (data.StartsWith("WARN"))
            {
                LogHelper.Warn("lantetia-local: " + data.Substring("WARN".Length + 1), null, LogLocation.Local);
            }
            else if (data.StartsWith("ERROR"))
            {
                LogHelper.Error("lantetia-local: " + data.Substring("ERROR".Length + 1), null, LogLocation.Local);
            }
        }

        private void process_ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            var data = e.Data;
            if (data == null)
            {
                return;
            }
            // Stderr is logged locally as an error and is never sent remotely.
            LogHelper.Error("lantetia-local: " + data, null, LogLocation.Local);
        }

        public void Dispose()
        {
            if (ConfigHelper.DevMode)
            {
                return;
            }
            // The ping timer is stopped first so it can't restart the helper. This kills the helper
            // only if it is still running. In DevMode _process is null, hence the early return.
            _pingTimer.Dispose();
            if (!_process.HasExited)
            {
                LogHelper.Debug("Terminating node process", null, LogLocation.Local);
                _process.Kill();
            }
        }
    }
}
