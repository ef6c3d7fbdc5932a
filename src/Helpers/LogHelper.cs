/*
 * Appends timestamped lines to a text file one folder above the executable, and for calls whose
 * location is LocalAndRemote also posts each entry as JSON to a remote log endpoint. The static
 * constructor prunes the file once and opens an appending writer; Write then does all file access
 * under a lock on the path string. After 10000 writes it closes, prunes and reopens the file.
 * Failures while opening, pruning or writing the file are caught and ignored. Info, Warn and Error
 * default to LocalAndRemote, while Debug defaults to Local.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using RestSharp;

namespace Lantetia.Helpers
{
    public class LogHelper
    {
        /// <summary>
        /// Full path of the log file, set once; the same string instance is also the lock object in
        /// Write.
        /// </summary>
        private static readonly string _logPath;
        /// <summary>
        /// Opened in the static constructor and replaced at each rollover; if opening fails it
        /// stays null, and writes through it are caught and dropped.
        /// </summary>
        private static StreamWriter _log;
        /// <summary>
        /// Counts writes since the last rollover; Write reopens the file once it passes 10000.
        /// </summary>
        private static int _count = 0;

        static LogHelper()
        {
            _count = 0;
            var thisExe = Path.GetDirectoryName(Application.ExecutablePath);
            // An example is C:\App\bin\app.exe, which logs to C:\App\Lantetia Log.txt.
            _logPath = Path.GetFullPath(Path.Combine(thisExe, "..\\Lantetia Log.txt"));
            try
            {
                // Pruning runs before the writer is opened, because PruneLog may rewrite the file
                // through CreateText.
                PruneLog();
            } catch {}
            try
            {
                _log = File.AppendText(_logPath);
            } 
            catch {}
            
        }
        
        private static void PruneLog()
        {
            if (File.Exists(_logPath))
            {
                var fileInfo = new FileInfo(_logPath);

                // delete if a crazy size
                if (fileInfo.Length > 5000000)
                {
                    if (fileInfo.Length < 15000000)
                    {
                        var lines = File.ReadAllLines(_logPath);
                        if (lines.Length > 50000)
                        {
                            var writer = File.CreateText(_logPath);
                            // Starts at the first of the last 50000 lines, e.g. index 10000 when
                            // there are 60000 lines.
                            for (var i = lines.Length-50000; i < lines.Length; i++)
                            {
                                writer.WriteLine(lines[i]);
                            }
                            writer.Close();
                        }
                    }
                    else
                    {
                        // CreateText truncates the existing file, so it is left empty.
                        var writer = File.CreateText(_logPath);
                        writer.Close();
                    }
                }
            }
        }

        // severity is debug, info, warn, or error
        private static void Write(string severity, string message, object data, LogLocation location)
        {
            // locking so there is no race condition
            lock (_logPath)
            {
                var now = DateTime.UtcNow;
                var unixStart = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                try
                {
                    // The timestamp is Unix time in seconds with five decimals, for example
                    // 1700000000.12345. Data, when given, follows the message as JSON.
                    _log.WriteLine("Thread {0}: {1} - [{2}] {3}", Thread.CurrentThread.ManagedThreadId, ((now - unixStart).TotalMilliseconds/1000).ToString(".00000"), severity,
                    data == null ? message : message + " " + SimpleJson.SerializeObject(data));
                    _log.Flush();
                }
                catch {}
                // The count rises even when the write above failed, so the rollover still comes
                // after 10000 calls.
                _count++;

                // close and re-open so that everything gets flushed
                if (_count > 10000)
                {
                    _count = 0;
                    try
                    {
                        // The writer is disposed and nulled before pruning so the file is not held
                        // open while PruneLog rewrites it; if reopening then fails, _log stays
                        // null.
                        _log.Dispose();
                        _log = null;
                        PruneLog();
                    } catch {}
                    try
                    {
                        _log = File.AppendText(_logPath);
                    }
                    catch {}
                }
            }
            // we should only log to the remote if we really intend for it to go out
            if (location == LogLocation.LocalAndRemote)
            {
                try
                {
                    // The remote post happens outside the lock and is sent asynchronously with its
                    // response ignored, so other threads' file writes do not wait on the network.
                    var simpleClient = new RestClient("https://lantetia.example/");
                    simpleClient.UserAgent = "lantetia-win/" + ConfigHelper.FullVersionString;
                    var request = new RestRequest("/log/desktop-win", Method.POST);

                    request.RequestFormat = DataFormat.Json;
                    request.AddHeader("Origin", ConfigHelper.LantetiaHost);
                    // The body is a one-element array holding [severity, message, data], with null
                    // data sent as an empty object.
                    request.AddBody(new object[] { new object[] { severity, message, data ?? new { } } });
                    simpleClient.ExecuteAsync(request, delegate(IRestResponse res) { });
                }
                catch { }

            } 
        }

        public static void Info(string message, object data = null, LogLocation location = LogLocation.LocalAndRemote)
        {
            Write("info", message, data, location);
        }

        public static void Warn(string message, object data = null, LogLocation location = LogLocation.LocalAndRemote)
        {
            Write("warn", message, data, location);
        }

        public static void Error(string message, object data = null, LogLocation location = LogLocation.LocalAndRemote)
        {
            Write("error", message, data, location);
        }

        // debug only logs locally by default, others log remotely by default
        public static void Debug(string message, object data = null, LogLocation location = LogLocation.Local)
        {
            Write("debug", message, data, location);
        }

        /// <summary>
        /// Returns the resolved log path built in the static constructor.
        /// </summary>
        public static string Filename
        {
            get
            {
                return _logPath;
            }
        }
    }
}
