/*
 * Runs the external Downloader.exe updater for installs under the user's app data folders. Start
 * arms a one-shot 30-second timer. When it fires, a newer Downloader.exe beside the executable is
 * moved into the parent folder. A repeating timer then starts (every minute on the dev update
 * channel, hourly otherwise) and a quiet check runs at once. Each check launches the parent-folder
 * Downloader.exe with /U, plus /Q when quiet, and its Exited event clears the recorded process and
 * marks that a check finished. The static _process and _timer fields are shared by these steps,
 * and timer callbacks run on thread-pool threads.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Timers;
using System.Windows.Forms;
using Lantetia.Properties;
using Microsoft.Win32;
using Timer = System.Timers.Timer;

namespace Lantetia.Helpers
{
	class UpdateHelper
	{
		private static Process _process;
		private static Timer _timer;
		private static bool _checkedForUpdates;

		public static bool CheckedForUpdates
		{
			get
			{
				return _checkedForUpdates;
			}
		}
		/// <summary>
		/// True from launch until the Exited handler or Kill clears the process field.
		/// </summary>
		public static bool CheckingForUpdates
		{
			get
			{
				return _process != null;
			}
		}

		private static void MoveDownloader()
		{
			LogHelper.Debug("moving downloader");

			// move Downloader to top most folder (data folder)
			var thisPath = Path.GetDirectoryName(Application.ExecutablePath);
			if (thisPath != null)
			{
				var sourceDownloaderPath = Path.GetFullPath(Path.Combine(thisPath, "Downloader.exe"));
				var destDownloaderPath = Path.GetFullPath(Path.Combine(thisPath, @"..\Downloader.exe"));
				var destDownloaderPathBackup = Path.GetFullPath(Path.Combine(thisPath, @"..\Downloader.backup.exe"));
				if (!File.Exists(sourceDownloaderPath))
				{
					return;
				}

				// simulate atomic instruction
				if (File.Exists(destDownloaderPath))
				{
					// The old copy moves to a backup name, the new one moves in, then the backup
					// is deleted. If any step throws, the backup is moved back, and a failure of
					// that restore is only logged.
					try
					{
						if (File.Exists(destDownloaderPathBackup))
						{
							File.Delete(destDownloaderPathBackup);
						}
						File.Move(destDownloaderPath, destDownloaderPathBackup);
						File.Move(sourceDownloaderPath, destDownloaderPath);
						File.Delete(destDownloaderPathBackup);
					}
					catch(Exception)
					{
						// restore if move failed
						try
						{
							File.Move(destDownloaderPathBackup, destDownloaderPath);
						}
						catch(Exception)
						{
							LogHelper.Error("move operation failed");
						}
					}
				}
				else
				{
					try
					{
						File.Move(sourceDownloaderPath, destDownloaderPath);
					}
					catch
					{
						LogHelper.Error("move operation failed");
					}
				}
			}
		}
		public static void CheckForUpdates(bool quiet)
		{
			// make sure downloader isn't running
			if (_process != null)
			{
				// This lookup happens only while a launched process is still recorded. Then any
				// process named Downloader blocks a new run.
				var processes = Process.GetProcessesByName("Downloader");
				if (processes.Length > 0)
				{
					LogHelper.Debug("Downloader is running. Not checking for updates.");
					return;
				}
			}

			LogHelper.Debug("Checking for updates.");

			var thisPath = Path.GetDirectoryName(Application.ExecutablePath);
			if (thisPath != null)
			{
				// execute elevated Downloader process
				var downloaderPath = Path.GetFullPath(Path.Combine(thisPath, @"..\Downloader.exe"));
				// Without a moved Downloader.exe in the parent folder, no process starts and the
				// state is left unchanged.
				if (!File.Exists(downloaderPath))
				{
					return;
				}

				_process = new Process
				           	{
				           		EnableRaisingEvents = true,
				           		StartInfo =
				           			{
				           				FileName = downloaderPath,
										Arguments = quiet ? "/U /Q" : "/U",
				           				WorkingDirectory = Path.Combine(thisPath, ".."),
				           				CreateNoWindow = true,
				           				UseShellExecute = true,
				           			}
				           	};

				_process.Exited += process_Exited;

				_process.Start();
			}
		}

		private static void StartPeriodicCheck()
		{
			LogHelper.Debug("Starting Periodic Update Check");

			var preferencesKey = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Lantetia\Lantetia", RegistryKeyPermissionCheck.ReadWriteSubTree);
			if (preferencesKey != null)
			{
				// UpdateChannel is read from the same preferences key that Program.Setup writes,
				// and any value other than dev picks the hourly interval.
				var isDev = (string) preferencesKey.GetValue("UpdateChannel") == "dev";
				// This replaces the one-shot startup timer held in _timer, and this one repeats
				// because AutoReset defaults to true.
				_timer = new Timer(isDev ? 60000 /* each minute */: 60000*60 /* each hour */);
				preferencesKey.Close();

				_timer.Elapsed += timer_PeriodicCheckElapsed;
				_timer.Start();

				// check for updates
				CheckForUpdates(true);
			}
		}

		public static void Start()
		{
			// don't start with debugger since we lock the file otherwise
			if (Debugger.IsAttached)
			{
				return;
			}

			LogHelper.Debug("Starting UpdateHelper");

			var roamingAppData = Environment.GetEnvironmentVariable("APPDATA") ?? "";
			var localAppData = Environment.GetEnvironmentVariable("LOCALAPPDATA") ?? roamingAppData;

			// this exe is not in appdata -> not installed with download feature (administrative)
			if (!Application.ExecutablePath.StartsWith(roamingAppData) && !Application.ExecutablePath.StartsWith(localAppData))
			{
				return;
			}

			// wait few seconds before move Downloader -> don't harm app start up
			_timer = new Timer(30000) { AutoReset = false };
			_timer.Elapsed += timer_Elapsed;
			_timer.Start();
		}
		public static void Kill()
		{
			// The Exited handler may clear the field, and the downloader end, at any moment.
			var process = _process;
			if (process != null)
			{
				try
				{
					process.Kill();
				}
				catch (InvalidOperationException) {}
				_process = null;
			}
		}

		private static void timer_Elapsed(object sender, ElapsedEventArgs e)
		{
			MoveDownloader();
			StartPeriodicCheck();
		}
		private static void timer_PeriodicCheckElapsed(object sender, ElapsedEventArgs e)
		{
			CheckForUpdates(true);
		}
		private static void process_Exited(object sender, EventArgs e)
		{
			// This runs on a thread-pool thread when the downloader ends. Clearing _process lets
			// the next check skip the running-process lookup.
			_process = null;
			_checkedForUpdates = true;
		}
	}
}
