/*
 * Adds or removes Explorer context-menu entries under the current user's Classes key for files,
 * folders and folder backgrounds, each launching this executable with the chosen path as its
 * argument. AddToShell writes the three keys in order and logs one error if any step throws,
 * leaving keys written before the failure in place. RemoveFromShell deletes the same three trees
 * and ignores errors.
 */
using System;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Lantetia.Helpers
{
    class ShellHelper
    {
        public static void AddToShell()
        {
            LogHelper.Debug("Adding to shell menu.", null, LogLocation.Local);
            try
            {
                // file menu
                AddToShellForFiles();

                // directory menu
                AddToShellForDirectories();

                // directory background menu
                AddToShellForDirectoryBackgrounds();
            }
            catch
            {
                LogHelper.Error("shell menu add failed");
            }
        }

        public static void RemoveFromShell()
        {
            LogHelper.Debug("Removing from shell menu.", null, LogLocation.Local);
            try
            {
                // The trees are deleted in the order they were added; an exception, such as for a
                // tree that does not exist, skips the deletions after it and is ignored.
                Registry.CurrentUser.DeleteSubKeyTree("SOFTWARE\\Classes\\*\\shell\\Lantetia\\");
                Registry.CurrentUser.DeleteSubKeyTree("SOFTWARE\\Classes\\Directory\\shell\\Lantetia\\");
                Registry.CurrentUser.DeleteSubKeyTree("SOFTWARE\\Classes\\Directory\\background\\shell\\Lantetia\\");
            }
            catch
            {
            }
        }

        private static void AddToShellForFiles()
        {
            // CreateSubKey opens the key when it already exists, so running this again overwrites
            // the same values instead of adding another entry.
            var lantetiaFileKey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\Classes\\*\\shell\\Lantetia\\");
            if (lantetiaFileKey != null)
            {
                // The empty value name sets the key's default value, which Explorer shows as the
                // menu text; the & marks the letter after it as the access key.
                lantetiaFileKey.SetValue("", "Share on Cloud&up");
                lantetiaFileKey.SetValue("Icon", Application.ExecutablePath);
                lantetiaFileKey.SetValue("MultiSelectModel", "Player");
                var commandKeyFile = lantetiaFileKey.CreateSubKey("command");
                if (commandKeyFile != null)
                {
                    // %1 is replaced with the selected item's path; the executable and the
                    // argument are each quoted so paths with spaces stay whole.
                    commandKeyFile.SetValue("", "\"" + Application.ExecutablePath + "\" \"%1\"");
                    commandKeyFile.Close();
                }
                lantetiaFileKey.Close();
            }
        }

        private static void AddToShellForDirectories()
        {
            var lantetiaDirectoryKey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\Classes\\Directory\\shell\\Lantetia\\");
            if (lantetiaDirectoryKey != null)
            {
                lantetiaDirectoryKey.SetValue("", "Share on Cloud&up");
                lantetiaDirectoryKey.SetValue("Icon", Application.ExecutablePath);
                var osVersion = Environment.OSVersion.Version;
                // Windows 7 (6.1) and later get the Player model for folders, and earlier versions
                // get Document.
                if (osVersion.CompareTo(new Version(6, 1)) >= 0)
                {
                    lantetiaDirectoryKey.SetValue("MultiSelectModel", "Player");
                }
                else
                {
                    lantetiaDirectoryKey.SetValue("MultiSelectModel", "Document");
                }
                                
                var commandKey = lantetiaDirectoryKey.CreateSubKey("command");
                if (commandKey != null)
                {
                    commandKey.SetValue("", "\"" + Application.ExecutablePath + "\" \"%1\"");
                    commandKey.Close();
                }
                lantetiaDirectoryKey.Close();
            }
        }
        
        private static void AddToShellForDirectoryBackgrounds()
        {
            var lantetiaDirectoryBackgroundKey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\Classes\\Directory\\background\\shell\\Lantetia\\");
            if (lantetiaDirectoryBackgroundKey != null)
            {
                lantetiaDirectoryBackgroundKey.SetValue("", "Share all on Cloud&up");
                lantetiaDirectoryBackgroundKey.SetValue("Icon", Application.ExecutablePath);
                var commandKey = lantetiaDirectoryBackgroundKey.CreateSubKey("command");
                if (commandKey != null)
                {
                    // Background entries use %V, the folder whose background was clicked, since no
                    // item is selected to fill %1.
                    commandKey.SetValue("", "\"" + Application.ExecutablePath + "\" \"%V\"");
                    commandKey.Close();
                }
                lantetiaDirectoryBackgroundKey.Close();
            }
        }
    }
}
