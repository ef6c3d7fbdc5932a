/*
 * Entry point of the application. Main enforces a single instance through a named mutex. It then
 * starts the updater, node process, Chromium embedded framework, forms, reachability, shell and
 * keyboard integration. It waits for the node process to be ready before running a message loop
 * with no main form. Setup records the running version in the per-user registry, flags first runs
 * and updates, refreshes the uninstall entry and assigns a one-time rollout percentile. Unhandled
 * exceptions on any thread are logged locally, shown in an error form and end the process with
 * exit code -1, after the same cleanup that normal exit performs in Dispose.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Lantetia.Core;
using Lantetia.Helpers;
using Lantetia.UI;
using CefSharp;
using Microsoft.Win32;

namespace Lantetia
{
	static class Program
	{
		const int SHUTDOWN_NORETRY = 0x00000001;

		public static MainFlyout MainFlyout { get; private set; }
		public static AboutForm AboutForm { get; private set; }
		public static IconController IconController { get; private set; }
		public static NodeProcess NodeProcess { get; private set; }
		public static JavaScriptBridge JavaScriptBridge { get; private set; }
		public static DragToolTip DragToolTip { get; private set; }
		/// <summary>
		/// Set true at start, and false once an unhandled exception is being handled.
		/// </summary>
		public static bool Working { get; private set; }

		/// <summary>
		/// Kept in a static field so the mutex object stays referenced for the whole run.
		/// </summary>
		private static Mutex _mutex;
		private static DateTime _start;

		[DllImport("kernel32.dll")]
		private static extern bool SetProcessShutdownParameters(uint dwLevel, uint dwFlags);
		
		[STAThread]
		static void Main()
		{
			_start = DateTime.Now;
			Working = true;

			LogHelper.Info("starting");

			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			Application.ApplicationExit += Application_ApplicationExit;
			Application.ThreadException += Application_ThreadException;

			AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

			// ensure working directory is always the same
			Directory.SetCurrentDirectory(Path.GetDirectoryName(Application.ExecutablePath) ?? Directory.GetCurrentDirectory());

			// ensure singular instance
			EnsureSingleInstance();

			// check for updates
			UpdateHelper.Start();

			// setup node process
			NodeProcess = new NodeProcess();

			// registry and process settings
			Setup();
			
			// start chromium embedded framework
			LogHelper.Debug("Initializing Chromium Embed Framework");
			CEF.Initialize(new Settings());

			// create the javascript bridge to embedded website
			JavaScriptBridge = new JavaScriptBridge();

			// create about form and prepare shell notification icon
			AboutForm = new AboutForm();
			DragToolTip = new DragToolTip();
			IconController = new IconController();

			// reachability API
			ReachabilityHelper.Start();

			// windows shell intergration
			ShellHelper.AddToShell();

			// keyboard hook
			KeyboardHookHelper.UpdateState();

			// wait until port redirection is ready
			NodeProcess.WaitUntilReady();

			// create main flyout
			MainFlyout = new MainFlyout();
			
			// The message loop runs without a main form. It returns only when Application.Exit is
			// called, which raises ApplicationExit and so runs Dispose.
			Application.Run();
			
			LogHelper.Info("exiting");
		}

		private static void EnsureSingleInstance()
		{
			LogHelper.Debug("Checking if other instance of the app is already running");
			bool createdNew;
			// The mutex is created already owned, and createdNew is false when another process
			// holds the same name.
			_mutex = new Mutex(true, "LantetiaAppMainMutex", out createdNew);
			if (!createdNew)
			{
				var args = Environment.GetCommandLineArgs();

				// args[0] is the executable, so exactly one extra argument is treated as a file
				// path with its surrounding quotes trimmed. Any other count just activates the
				// running instance.
				if (args.Length == 2)
				{
					LogHelper.Debug("Dropping files on other instance");
					var files = new[]{ args[1].Trim(new[]{'"'}) };
					NodeProcess.Drop(files, "shell", "file", false, false, true);
				}
				else
				{
					LogHelper.Debug("Activating other instance");
					NodeProcess.ActivateOtherInstance();
				}

				// The second instance ends here, before any updater, registry or UI work.
				Environment.Exit(0);
			}
		}

		private static void LogException(Exception e)
		{
			LogHelper.Error(e.GetType().Name + "\r\n" + e.Message + "\r\n" + e.StackTrace + "\r\n\r\n", null, LogLocation.Local);
			LogHelper.Info("terminating");
		}

		private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			LogException((Exception) e.ExceptionObject);

			Working = false;

			var form = new ErrorForm((Exception) e.ExceptionObject);
			form.ShowDialog();
			// Cleanup is done here because Environment.Exit does not go through the
			// ApplicationExit handler.
			Dispose();
			Environment.Exit(-1);
		}
		private static void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
		{
			LogException(e.Exception);

			Working = false;

			var form = new ErrorForm(e.Exception);
			form.ShowDialog();
			Dispose();
			Environment.Exit(-1);
		}
		private static void Application_ApplicationExit(object sender, EventArgs e)
		{
			Dispose();
		}
		
		private static void Dispose()
		{
			LogHelper.Debug("Disposing acquired resources");

			// These null checks matter because a crash handler can run this before Main has
			// created these objects.
			if (IconController != null)
			{
				IconController.Dispose();
			}
			if (NodeProcess != null)
			{
				NodeProcess.Dispose();
			}

			KeyboardHookHelper.Stop();

			ShellHelper.RemoveFromShell();

			CEF.Shutdown();
		}
		private static void Setup()
		{
			LogHelper.Debug("Setting up registry and process information");

			var currentVersion = ConfigHelper.FullVersionString;

			var preferencesKey = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Lantetia\Lantetia", RegistryKeyPermissionCheck.ReadWriteSubTree);
			if (preferencesKey != null)
			{
				// check last excecuted version
				var lastVersionExecuted = (string) preferencesKey.GetValue("LastVersionExecuted");
				// A null value means no version was ever recorded and marks a first run, while any
				// other differing value marks an update. Equal versions skip the whole block.
				if (lastVersionExecuted != currentVersion)
				{
					// first run of a new version
					if (lastVersionExecuted == null)
					{
						// make the app visible in systray
						try
						{
							NotificationAreaHelper.MakeSureAppIsVisible();
						}
						catch
						{
							LogHelper.Error("force app visibility failed");
						}

						ConfigHelper.FirstRun = true;
					}
					else
					{
						// blog post about new version
						ConfigHelper.Updated = true;
					}

					// update last version number
					preferencesKey.SetValue("LastVersionExecuted", currentVersion);

					// update informations in uninstall app window
					var uninstallKey = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Lantetia");
					if (uninstallKey != null)
					{
						// version information
						uninstallKey.SetValue("DisplayVersion", currentVersion);
						uninstallKey.SetValue("VersionMajor", ConfigHelper.Version.Major);
						uninstallKey.SetValue("VersionMinor", ConfigHelper.Version.Minor);

						// install folder
						var installLocation = Path.GetFullPath(Path.Combine(Assembly.GetEntryAssembly().Location, "../.."));
						// Location is the assembly file, so the first .. drops the file name and
						// the second climbs one folder: X\app\Lantetia.exe gives X.
						uninstallKey.SetValue("InstallLocation", installLocation);

						// estimated size
						var size = GetDirectorySize(installLocation) / 1024;
						// Bytes divided by 1024 give kilobytes. A failed scan returns 0 and leaves
						// EstimatedSize unwritten.
						if (size != 0)
						{
							uninstallKey.SetValue("EstimatedSize", size, RegistryValueKind.DWord);
						}

						uninstallKey.Close();
					}
				}

				// assign a random value that will be use to determine if user will have the priviledge to experiment new features
				// A/B testing
				var updatePercentile = (string) preferencesKey.GetValue("UpdatePercentile");
				if (updatePercentile == null)
				{
					var rnd = new Random();
					// Next(100) yields 0 to 99, so the stored string is 1 to 100. It is written
					// only when absent, so it stays the same across runs.
					preferencesKey.SetValue("UpdatePercentile", (rnd.Next(100)+1).ToString(CultureInfo.InvariantCulture));
				}

				preferencesKey.Close();
			}

			// shutdown gracefully
			SetProcessShutdownParameters(0x00000281, SHUTDOWN_NORETRY);
		}
		private static long GetDirectorySize(string directoryPath)
		{
			try
			{
				var files = Directory.GetFiles(directoryPath, "*.*", SearchOption.AllDirectories);
				// The lengths of all files in all subfolders are summed. Any exception, such as an
				// unreadable folder, returns 0 for the whole directory.
				return files.Select(path => new FileInfo(path)).Sum(info => info.Length);
			}
			catch
			{
				return 0;
			}
		}

		public static TimeSpan Uptime
		{
			get
			{
				// Measured from the local time captured at the start of Main.
				return DateTime.Now - _start;
			}
		}
	}
}
