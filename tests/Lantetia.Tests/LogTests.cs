/*
 * Covers logging in the running app: where the log file sits, the format of its lines, the
 * size-based pruning rule and the crash dialog. Pruning is tested by pointing LogHelper's private
 * _logPath at a scratch file and calling PruneLog directly. The crash test builds ErrorForm twice
 * with one exception to check that it logs once, opens its details, and resets the stored version
 * through recovery.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Lantetia.Helpers;
using Lantetia.UI;
using Microsoft.Win32;
using Xunit;
using static Lantetia.Tests.RunningApp;

namespace Lantetia.Tests
{
    [Collection("app")]
    public class LogTests
    {
        // J16
        [Fact]
        public void LogLinesGoToTheFileAboveTheExecutable()
        {
            // The log sits one folder above the executable's folder, not beside it.
            Assert.Equal(Path.GetFullPath(Path.Combine(AppFolder, "../Lantetia Log.txt")), LogHelper.Filename);
            LogHelper.Warn("a warning for the log", null, LogLocation.Local);
            // Format: thread id, seconds with five decimals, level in brackets, then the message.
            Assert.Matches(@"Thread \d+: \d+\.\d{5} - \[warn\] a warning for the log", Log);
        }

        [Fact]
        public void PruningKeepsTheLast50000LinesOver5MBAndEmptiesFrom15MB()
        {
            // The real path is saved and restored in finally so that the shared app keeps logging
            // to its own file.
            var field = typeof(LogHelper).GetField("_logPath", BindingFlags.NonPublic | BindingFlags.Static);
            var logPath = field.GetValue(null);
            var path = Path.Combine(Profile, "pruned.txt");
            field.SetValue(null, path);
            try
            {
                Func<int, int, string[]> prune = (lines, width) =>
                {
                    // Each line is its number padded to width-1 characters plus a newline, so each
                    // line is width bytes. 60000×83 = 4,980,000 bytes stays whole, while 60000×84
                    // = 5,040,000 is cut to the last 50000 lines, starting at "10000". 150000×100
                    // = 15,000,000 bytes empties the file.
                    File.WriteAllLines(path, Enumerable.Range(0, lines).Select(i => i.ToString().PadRight(width - 1)));
                    Call(typeof(LogHelper), "PruneLog");
                    return File.ReadAllLines(path);
                };
                Assert.Equal(60000, prune(60000, 83).Length);
                var kept = prune(60000, 84);
                Assert.Equal(50000, kept.Length);
                Assert.Equal("10000", kept[0].Trim());
                Assert.Empty(prune(150000, 100));
            }
            finally
            {
                field.SetValue(null, logPath);
            }
        }

        // J17
        [Fact]
        public void CrashDialogReportsOnceShowsTheDetailsAndRecovers()
        {
            Exception error;
            try
            {
                // Thrown and caught so the exception carries a stack trace that names this test
                // method, which is checked later.
                throw new InvalidOperationException("broken on purpose");
            }
            catch (Exception e)
            {
                error = e;
            }
            ErrorForm form = null;
            // Building the form logs the uncaught exception. A second form for the same error,
            // disposed at once, adds no second line.
            WaitForMore("[error] uncaught exception", () => form = OnUi(() => new ErrorForm(error)));
            OnUi(() => new ErrorForm(error).Dispose());
            Assert.Single(Log.Split('\n').Where(l => l.Contains("uncaught exception")));

            var box = (RichTextBox) Get(form, "richTextBox");
            OnUi(form.Show);
            Assert.StartsWith("Lantetia encountered a problem and had to be closed.", OnUi(() => box.Text));
            // The link handler is called directly with null sender and args; afterwards the text
            // holds the message and the stack trace.
            OnUi(() => Call(form, "detailsLinkLabel_LinkClicked", null, null));
            Assert.Contains("broken on purpose\n", OnUi(() => box.Text));
            Assert.Contains("CrashDialogReportsOnceShowsTheDetailsAndRecovers", OnUi(() => box.Text));

            // Recovery closes or disposes the form and sets LastVersionExecuted to "0.0.0"; the
            // current version is written back because the registry is shared with the other tests.
            OnUi(((Button) Get(form, "recoveryButton")).PerformClick);
            Assert.True(OnUi(() => form.IsDisposed || !form.Visible));
            Assert.Equal("0.0.0", Registry.GetValue(@"HKEY_CURRENT_USER\SOFTWARE\Lantetia\Lantetia", "LastVersionExecuted", null));
            Registry.SetValue(@"HKEY_CURRENT_USER\SOFTWARE\Lantetia\Lantetia", "LastVersionExecuted", ConfigHelper.FullVersionString);
        }
    }
}
