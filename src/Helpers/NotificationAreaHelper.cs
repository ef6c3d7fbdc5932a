/*
 * On Windows 7 and later, rewrites the current user's TrayNotify IconStreams registry value so
 * that this executable's notification-area icon is set to show, then restarts Explorer. The value
 * is walked as 1640-byte records starting at offset 20, each holding a ROT13-encoded UTF-16 path
 * in its first 528 bytes; Rot13 both encodes and decodes these paths. If no record matches, a
 * record from Resources\NotificationArea.bin is appended, the item count at offset 12 is raised by
 * one, and the encoded path is written into the new record. Explorer is stopped and then started
 * with a one-second pause between.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Lantetia.Helpers
{
    class NotificationAreaHelper
    {
        public static void MakeSureAppIsVisible()
        {
            // change notification area stuff on windows 7
            LogHelper.Debug("Making sure app is visible in the notification area", null, LogLocation.Local);
            var osVersion = Environment.OSVersion.Version;
            // CompareTo is negative only below 6.1, so 6.0 returns here while 6.1 and 10.0
            // continue.
            if (osVersion.CompareTo(new Version(6, 1)) < 0)
            {
                LogHelper.Debug("Pre-Windows 7. No change needed", null, LogLocation.Local);
                return;
            }
            // Each decoded record path is checked for this location as a substring, not for
            // equality.
            var exePath = Assembly.GetEntryAssembly().Location;

            LogHelper.Debug("Reading NotificationArea info from the registry", null, LogLocation.Local);
            // Opened writable because the edited value is saved back to this key; a missing key
            // ends the method with nothing changed.
            var registryKey = Registry.CurrentUser.OpenSubKey("Software\\Classes\\Local Settings\\Software\\Microsoft\\Windows\\CurrentVersion\\TrayNotify", true);
            if (registryKey == null)
            {
                return;
            }

            var iconStreams = (byte[])registryKey.GetValue("IconStreams");
            if (iconStreams == null)
            {
                registryKey.Close();
                return;
            }

            var found = false;
            // Each pass handles one record; with the 20-byte prefix, a value of 3300 bytes holds
            // two records, at offsets 20 and 1660.
            for (var i = 20; i < iconStreams.Length; i += 1640)
            {
                // Rot13 stops at the first NUL, so the padding after the path in the 528-byte
                // field is dropped before the comparison.
                var path = Rot13(Encoding.Unicode.GetString(iconStreams, i, 528));
                if (path.Contains(exePath))
                {
                    found = true;
                    // Both fields are four-byte little-endian values, so the three high bytes are
                    // cleared along with the low one.
                    iconStreams[i + 528] = 2; // IconSnapBehavior (also show when toolbar full)
                    iconStreams[i + 529] = 0;
                    iconStreams[i + 530] = 0;
                    iconStreams[i + 531] = 0;
                    iconStreams[i + 1636] = 0; // IsNotify (also show when display turned off)
                    iconStreams[i + 1637] = 0;
                    iconStreams[i + 1638] = 0;
                    iconStreams[i + 1639] = 0;
                }
                else
                {
                    //ImagesSeenDWORDHigh
                    int imagesSeenDwordHigh = iconStreams[i + 1636] + (iconStreams[i + 1637] << 8) + (iconStreams[i + 1638] << 16) + (iconStreams[i + 1639] << 24);
                    // The value was assembled little-endian from the record's last four bytes;
                    // after the increment it is split back the same way, e.g. 01 00 00 00 becomes
                    // 02 00 00 00.
                    imagesSeenDwordHigh++;
                    iconStreams[i + 1636] = (byte) (imagesSeenDwordHigh & 0xff);
                    iconStreams[i + 1637] = (byte) ((imagesSeenDwordHigh >> 8) & 0xff);
                    iconStreams[i + 1638] = (byte) ((imagesSeenDwordHigh >> 16) & 0xff);
                    iconStreams[i + 1639] = (byte) ((imagesSeenDwordHigh >> 24) & 0xff);
                }
            }
            
            if (!found)
            {
                // The new array is exactly one record longer, and the copy keeps every existing
                // byte in place.
                var newIconStreams = new byte[iconStreams.Length + 1640];
                Array.Copy(iconStreams, newIconStreams, iconStreams.Length);
                
                // increment NumItems (DWORD at position 12)
                int numItems = newIconStreams[12] + (newIconStreams[13] << 8) + (newIconStreams[14] << 16) + (newIconStreams[15] << 24);
                // The count is rebuilt from four bytes, incremented and stored back in the same
                // little-endian order.
                numItems++;
                newIconStreams[12] = (byte)(numItems & 0xff);
                newIconStreams[13] = (byte)((numItems >> 8) & 0xff);
                newIconStreams[14] = (byte)((numItems >> 16) & 0xff);
                newIconStreams[15] = (byte)((numItems >> 24) & 0xff);

                // The template is read from Resources beside the executable; a null directory
                // closes the key and returns with nothing saved.
                var appDir = Path.GetDirectoryName(Application.ExecutablePath);
                if (appDir == null)
                {
                    registryKey.Close();
                    return;
                }
                var resourcePath = Path.Combine(appDir, "Resources\\NotificationArea.bin");
                var fileStream = File.OpenRead(resourcePath);
                // The template fills the appended record first, so the path written next
                // overwrites only the start of it.
                fileStream.Read(newIconStreams, iconStreams.Length, 1640);
                fileStream.Close();

                // The encoded path lands at the start of the new record, the same field the search
                // loop decodes.
                Encoding.Unicode.GetBytes(NotificationAreaHelper.Rot13(exePath), 0, exePath.Length, newIconStreams, iconStreams.Length);
                iconStreams = newIconStreams;
            }

            LogHelper.Debug("Applying changes", null, LogLocation.Local);
            // The value is saved once, after all edits, in both the matched and the appended case.
            registryKey.SetValue("IconStreams", iconStreams);
            registryKey.Close();

            // Explorer is restarted only after the key has been written and closed.
            StopExplorer();
            Thread.Sleep(1000);
            StartExplorer();
        }

        /// <summary>
        /// Rotates ASCII letters 13 places within their case, so applying it twice returns the
        /// input; for example "C:\App" becomes "P:\Ncc". Other characters pass through unchanged,
        /// and the first NUL ends the result.
        /// </summary>
        public static string Rot13(string input)
        {
            var buffer = new StringBuilder();
            var cur = ' ';
            foreach (var c in input)
            {
                cur = c;
                if ((cur >= 'A' && cur <= 'M') || (cur >= 'a' && cur <= 'm'))
                {
                    cur += (char)13;
                }
                else if ((cur >= 'N' && cur <= 'Z') || (cur >= 'n' && cur <= 'z'))
                {
                    cur -= (char)13;
                }
                else if (cur == 0)
                {
                    break;
                }
                buffer.Append(cur);
            }
            return buffer.ToString();
        }

        /// <summary>
        /// Kills every process named explorer and waits for each one to exit before the next.
        /// </summary>
        public static void StopExplorer()
        {
            LogHelper.Debug("Stopping Explorer", null, LogLocation.Local);
            var explorerProcesses = Process.GetProcessesByName("explorer");
            foreach (var process in explorerProcesses)
            {
                process.Kill();
                process.WaitForExit();
            }
        }

        /// <summary>
        /// Launches explorer.exe only when no explorer process is running, so a second one is not
        /// started if one already exists.
        /// </summary>
        public static void StartExplorer()
        {
            LogHelper.Debug("Starting Explorer", null, LogLocation.Local);
            var explorerProcesses = Process.GetProcessesByName("explorer");
            if (explorerProcesses.Length == 0)
            {
                Process.Start("explorer.exe");
            }
        }
    }
}
