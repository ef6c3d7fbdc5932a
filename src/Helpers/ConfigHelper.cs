using System;
using System.Globalization;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Lantetia.Helpers
{
    /// <summary>
    /// The app's settings. They live in HKCU\SOFTWARE\Lantetia\Lantetia, beside the values that
    /// Program and UpdateHelper keep there, unless a member says otherwise.
    /// </summary>
    static class ConfigHelper
    {
        private const string PreferencesKey = @"SOFTWARE\Lantetia\Lantetia";
        private const string RunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";

        /// <summary>
        /// The local helper's base address; the helper listens on this port.
        /// </summary>
        public const string LantetiaHost = "http://localhost:28437";

        private static bool _autoUploadPaused;

        public static Version Version
        {
            get { return Assembly.GetExecutingAssembly().GetName().Version; }
        }

        public static string FullVersionString
        {
            get { return Version.ToString(); }
        }

        /// <summary>
        /// Set by Program.Setup for this run.
        /// </summary>
        public static bool FirstRun { get; set; }

        public static bool Updated { get; set; }

        /// <summary>
        /// A developer runs the helper at LantetiaHost by hand, so none is started.
        /// </summary>
        public static bool DevMode
        {
            get { return GetValue("DevMode") != null; }
        }

        /// <summary>
        /// Kept as the "Lantetia" value of the user's Run key, holding the quoted executable path.
        /// </summary>
        public static bool AutoLaunch
        {
            get
            {
                using (var key = Registry.CurrentUser.OpenSubKey(RunKey))
                {
                    return key != null && key.GetValue("Lantetia") != null;
                }
            }
            set
            {
                using (var key = Registry.CurrentUser.CreateSubKey(RunKey))
                {
                    if (value)
                    {
                        key.SetValue("Lantetia", "\"" + Application.ExecutablePath + "\"");
                    }
                    else
                    {
                        key.DeleteValue("Lantetia", false);
                    }
                }
            }
        }

        public static bool AutoUpload
        {
            get { return Convert.ToInt32(GetValue("AutoUpload") ?? 0) != 0; }
            set
            {
                using (var key = Registry.CurrentUser.CreateSubKey(PreferencesKey))
                {
                    key.SetValue("AutoUpload", value ? 1 : 0, RegistryValueKind.DWord);
                }
                KeyboardHookHelper.UpdateState();
            }
        }

        /// <summary>
        /// For this run only; the tray icon shows the paused overlay while it is set.
        /// </summary>
        public static bool AutoUploadPaused
        {
            get { return _autoUploadPaused; }
            set
            {
                _autoUploadPaused = value;
                if (Program.IconController != null)
                {
                    Program.IconController.AutoUploadPaused = value;
                }
                KeyboardHookHelper.UpdateState();
            }
        }

        public static string UpdateChannel
        {
            get { return (string) GetValue("UpdateChannel"); }
        }

        /// <summary>
        /// The 1 to 100 value Program.Setup writes once; 0 before that.
        /// </summary>
        public static int UpdatePercentile
        {
            get
            {
                int percentile;
                int.TryParse((string) GetValue("UpdatePercentile"), NumberStyles.Integer, CultureInfo.InvariantCulture, out percentile);
                return percentile;
            }
        }

        private static object GetValue(string name)
        {
            using (var key = Registry.CurrentUser.OpenSubKey(PreferencesKey))
            {
                return key == null ? null : key.GetValue(name);
            }
        }
    }
}
