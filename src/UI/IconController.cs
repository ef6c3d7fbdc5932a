/*
 * Owns the notification-area icon. It appears 15 seconds after construction and brings a context
 * menu, balloon notifications, drag-and-drop forwarding to NodeProcess, and click handling that
 * toggles the flyout or, with Alt held, the auto-upload pause. A 30 ms animation timer fades a
 * hover glow in and out while something is dragged over the icon, redrawing it each tick through
 * DrawAnimationIcon, which stops the timer once the glow settles. State setters and drag handlers
 * restart the timer and reset _lastTime so the next tick measures only the time since that change.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Diagnostics;
using System.Timers;
using System.Threading;
using Lantetia.Helpers;
using Lantetia.Recording;
using Lantetia.Core;
using Zhwang.SuperNotifyIcon;
using Lantetia.Properties;

namespace Lantetia.UI
{
	class IconController : IDisposable
	{
		private SuperNotifyIcon _notifyIcon;
		
		public SuperNotifyIcon NotifyIcon
		{
			get { return _notifyIcon; }
		}

		public string Tooltip
		{
			get { return _notifyIcon.Text; }
			set { _notifyIcon.Text = value; }
		}

		/// <summary>
		/// Set when the context menu pops up and cleared by the next icon click, which is then
		/// ignored instead of toggling the flyout.
		/// </summary>
		private bool _triggeredByRightClick;
		private System.Timers.Timer _animationTimer;

		private IconState _state;
		/// <summary>
		/// The setter starts the timer that Show creates, so it must only be assigned after Show
		/// has run; the next tick redraws the icon for the new state.
		/// </summary>
		public IconState IconState
		{
			get { return _state; }
			set {
				_state = value;
				_animationTimer.Start();
				_lastTime = DateTime.Now;
			}
		}

		/// <summary>
		/// Drives the blue warning overlay drawn in the Normal state; the timer is restarted only
		/// if Show has already created it, so assigning this early just stores the flag.
		/// </summary>
		public bool AutoUploadPaused
		{
			get { return _autoUploadPaused; }
			set {
				_autoUploadPaused = value;
				if (_animationTimer != null)
				{
					_animationTimer.Start();
					_lastTime = DateTime.Now;
				}
			}
		}

		/// <summary>
		/// Infers the taskbar edge by comparing the icon position with the working area: with a
		/// working area of 0..1920 by 0..1040 and the icon at (1800, 1060), only Y exceeds Bottom,
		/// so the result is Bottom. X is tested before Y.
		/// </summary>
		public DockStyle Orientation
		{
			get
			{
				if (_notifyIcon == null)
					return DockStyle.None;

				Point? location = _notifyIcon.GetLocation();
				if (!location.HasValue)
					return DockStyle.None;

				Rectangle workingArea = SystemInformation.WorkingArea;
				Point point = location.Value;

				if (point.X > workingArea.Right)
					return DockStyle.Right;
				if (point.X < workingArea.Left)
					return DockStyle.Left;
				if (point.Y > workingArea.Bottom)
					return DockStyle.Bottom;
				if (point.Y < workingArea.Top)
					return DockStyle.Top;

				return DockStyle.None;
			}
		}

		/// <summary>
		/// Time of the last tick or restart; the fade step is proportional to the time since it.
		/// </summary>
		private DateTime _lastTime = DateTime.Now;
		private bool _autoUploadPaused;
		/// <summary>
		/// Payload of the most recent balloon; each Notify call overwrites it, so a click always
		/// refers to the latest balloon.
		/// </summary>
		private string _notificationData;
		private bool _hover;


		/// <summary>
		/// Alpha of the hover overlay, kept within 0 to 1 by the tick handler.
		/// </summary>
		private float _glowOpacity;
		private ScreenRecorder _recorder;


		/// <summary>
		/// Until the delayed Show runs, _notifyIcon is null, and Notify and DrawAnimationIcon do
		/// nothing.
		/// </summary>
		public IconController()
		{
			LogHelper.Debug("Creating Icon controller");

			// Show the icon after 15 seconds
			System.Timers.Timer timer = new System.Timers.Timer(15000) { AutoReset = false };
			timer.Elapsed += delegate(object sender, ElapsedEventArgs args) {
				// The timer has no SynchronizingObject, so it fires off the UI thread; Invoke runs
				// Show on the flyout's thread instead.
				Program.MainFlyout.Invoke((MethodInvoker)Show);
			};
			timer.Start();
		}

		public void Show()
		{
			// Makes repeated calls harmless, so the icon and menu are built once.
			if (_notifyIcon != null)
				return;

			LogHelper.Debug("Showing Notification Area icon");
			_notifyIcon = new SuperNotifyIcon();

			ContextMenu menu = new ContextMenu();
			menu.Popup += menu_Popup;

			MenuItem item = new MenuItem("Open &Lantetia") { DefaultItem = true };
			item.Click += NotifyIcon_Click;
			menu.MenuItems.Add(item);

			item = new MenuItem("&Help");
			item.Click += helpMenu_Click;
			menu.MenuItems.Add(item);

			item = new MenuItem("&Options");
			item.Click += optionsMenu_Click;
			menu.MenuItems.Add(item);

			item = new MenuItem("&Check For Updates");
			item.Click += updateMenu_Click;
			menu.MenuItems.Add(item);

			menu.MenuItems.Add("-");

			item = new MenuItem("E&xit");
			item.Click += exitMenu_Click;
			menu.MenuItems.Add(item);

			_notifyIcon.Icon = Resources.lantetia_notify;

			_notifyIcon.NotifyIcon.ContextMenu = menu;
			_notifyIcon.NotifyIcon.Click += NotifyIcon_Click;
			_notifyIcon.InitDrop();
			_notifyIcon.DragEnter += notifyIcon_DragEnter;
			_notifyIcon.DragDrop += notifyIcon_DragDrop;
			_notifyIcon.DragLeave += notifyIcon_DragLeave;
			_notifyIcon.NotifyIcon.BalloonTipClicked += NotifyIcon_BalloonTipClicked;
			_notifyIcon.NotifyIcon.Visible = true;

			// Ticks run on the UI thread, which owns the tray icon and the drag fields.
			_animationTimer = new System.Timers.Timer(30) { SynchronizingObject = Program.MainFlyout };
			_animationTimer.Elapsed += animationTimer_Elapsed;
			_animationTimer.Start();

			if (ConfigHelper.FirstRun)
			{
				Notify("Welcome to Lantetia!", "Click on the icon to link this computer\nto your account.\n", "initial");
			}

			if (ConfigHelper.Updated)
			{
				Notify("Lantetia Updated", Lantetia.Properties.Resources.release_notes, "{ \"action\": \"open\", \"url\": \"" + Lantetia.Properties.Resources.release_notes_url + "\" }");
				LogHelper.Info("updated", new { version = ConfigHelper.FullVersionString, channel = ConfigHelper.UpdateChannel, percentile = ConfigHelper.UpdatePercentile }, LogLocation.LocalAndRemote);
			}

			// Self-assignment runs the setter, which starts the timer so the first tick draws the
			// icon for the current state.
			IconState = IconState;
		}

		/// <summary>
		/// Ends the hover so the next ticks fade the glow back out.
		/// </summary>
		void notifyIcon_DragLeave(object sender, EventArgs e)
		{
			_hover = false;
			_animationTimer.Start();
			Program.DragToolTip.Hide();
			_lastTime = DateTime.Now;
		}

		void NotifyIcon_BalloonTipClicked(object sender, EventArgs e)
		{
			// The welcome balloon opens the flyout; any other payload, such as the update JSON or
			// "autouploadpaused", is passed to the flyout to interpret.
			if (_notificationData == "initial")
			{
				Program.MainFlyout.Show();
				Program.MainFlyout.Activate();
			}
			else
			{
				Program.MainFlyout.NotificationClicked(_notificationData);
			}

		}

		/// <summary>
		/// Fades at 3 units per second, so a full fade takes about a third of a second: with ticks
		/// 30 ms apart, each tick moves 0.09, reaching 1 after about 11 ticks. Overshoot is clamped
		/// back into 0..1.
		/// </summary>
		void animationTimer_Elapsed(object sender, ElapsedEventArgs e)
		{
			double diff = (e.SignalTime-_lastTime).TotalSeconds;

			if (_hover)
			{
				if (_glowOpacity < 1.0f)
				{
					_glowOpacity += (float)diff * 3;
				}
				
				if (_glowOpacity > 1.0f)
				{
					_glowOpacity = 1.0f;
				}
			}
			else
			{
				if (_glowOpacity > 0f)
				{
					_glowOpacity -= (float)diff * 3;
				}

				if (_glowOpacity < 0f)
				{
					_glowOpacity = 0f;	
				}
			}

			DrawAnimationIcon();
			// Using SignalTime rather than the current time keeps step sizes consistent with the
			// times measured above.
			_lastTime = e.SignalTime;
		}

		void updateMenu_Click(object sender, EventArgs e)
		{
			UpdateHelper.CheckForUpdates(false);
		}

		#region Notify

		/// <summary>
		/// Balloons are requested with a 5000 ms timeout; calls made before the icon exists are
		/// dropped.
		/// </summary>
		public void Notify(string title, string text, string data)
		{
			if (_notifyIcon == null)
				return;

			_notifyIcon.NotifyIcon.ShowBalloonTip(5000, title, text, ToolTipIcon.Info);
			_notificationData = data;
		}
		#endregion

		#region Menu

		void menu_Popup(object sender, EventArgs e)
		{
			_triggeredByRightClick = true;
		}



		void exitMenu_Click(object sender, EventArgs e)
		{
			Application.Exit();
		}

		void optionsMenu_Click(object sender, EventArgs e)
		{
			Program.NodeProcess.Settings();
		}

		void helpMenu_Click(object sender, EventArgs  e)
		{
			Process.Start("https://help.example/faq");
		}

		#endregion
		#region Drop

		private void notifyIcon_DragDrop(object sender, DragEventArgs e)
		{
			// Clears the hover after handing the data over, so the glow fades out as on DragLeave.
			NodeProcess.DropFromDataObject(e.Data, "drop", false);
			_hover = false;
			_animationTimer.Start();
			Program.DragToolTip.Hide();
			_lastTime = DateTime.Now;
		}

		private void notifyIcon_DragEnter(object sender, DragEventArgs e)
		{
			// In the Attention state every drop is refused and no glow or tooltip is shown.
			if (_state == IconState.Attention)
			{
				e.Effect = DragDropEffects.None;
			}
			else if (e.Data.GetDataPresent(DataFormats.FileDrop) || e.Data.GetDataPresent(DataFormats.Bitmap) || e.Data.GetDataPresent(DataFormats.Text))
			{
				_hover = true;
				Program.DragToolTip.Show();
				_animationTimer.Start();
				_lastTime = DateTime.Now;
				e.Effect = DragDropEffects.All;
			}
			else if (e.Data.GetDataPresent("UniformResourceLocatorW"))
			{
				_hover = true;
				_animationTimer.Start();
				Program.DragToolTip.Show();
				_lastTime = DateTime.Now;
				e.Effect = DragDropEffects.All;
			}
			else
			{
				e.Effect = DragDropEffects.None;
			}
		}
		#endregion

		#region Icon Drawing

		private void NotifyIcon_Click(object sender, EventArgs e)
		{
			// for some reason the flyout gets deactivated before the notify icon
			// even though Notify Icon doesn't require as much precedence, so our manual check fails
			if ((DateTime.Now - Program.MainFlyout.HideTime).TotalMilliseconds < 100)
				return;

			// The click that accompanied opening the context menu is swallowed here.
			if (_triggeredByRightClick)
			{
				_triggeredByRightClick = false;
				return;
			}

			if ((Control.ModifierKeys & Keys.Alt) != 0)
			{
				// Toggles the persisted setting rather than this class's AutoUploadPaused
				// property; both outcomes use the same balloon payload.
				bool paused = !ConfigHelper.AutoUploadPaused;
				ConfigHelper.AutoUploadPaused = paused;

				if (paused)
				{
					Notify("Auto-stream Screen Captures Off", "Screen captures will not be streamed to Lantetia", "autouploadpaused");
					LogHelper.Info("autoupload pause", null, LogLocation.LocalAndRemote);
				}
				else
				{
					Notify("Auto-stream Screen Captures On", "Screen captures will be streamed to Lantetia", "autouploadpaused");
					LogHelper.Info("autoupload resume", null, LogLocation.LocalAndRemote);
				}
			}
			else
			{
				if (Program.MainFlyout.Visible)
				{
					Program.MainFlyout.Hide();
				}
				else
				{
					Program.MainFlyout.Show();
					Program.MainFlyout.Activate();
				}
			}
		}

		public void DrawAnimationIcon()
		{
			if (_notifyIcon == null)
				return;
		
			// Renders at the display scale, e.g. a DevicePixelRatio of 1.5 gives a 24-pixel icon.
			int size = (int)(16 * Program.MainFlyout.DevicePixelRatio);

			Bitmap output = new Bitmap(size, size);
			Graphics g = Graphics.FromImage(output);
			g.SmoothingMode = SmoothingMode.AntiAlias;
			
			ImageAttributes glow = new ImageAttributes();
			// Matrix33 scales the alpha channel, so the hover image is drawn at _glowOpacity
			// transparency over the normal image.
			glow.SetColorMatrix(new ColorMatrix { Matrix33 = _glowOpacity }, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);

			Bitmap normal = new Bitmap(size, size);
			Graphics gn = Graphics.FromImage(normal);
			using (Icon icon = new Icon(Resources.lantetia_notify, size, size))
				gn.DrawIcon(icon, new Rectangle(0, 0, size, size));

			Bitmap hover = new Bitmap(size, size);
			Graphics gh = Graphics.FromImage(hover);
			using (Icon icon = new Icon(Resources.lantetia_notify_hover, size, size))
				gh.DrawIcon(icon, new Rectangle(0, 0, size, size));

			Brush normalBrush = new TextureBrush(normal, new Rectangle(0, 0, size, size));
			Brush hoverBrush = new TextureBrush(hover, new Rectangle(0, 0, size, size), glow);

			switch(_state)
			{
				case IconState.Normal:
					g.FillRectangle(normalBrush, -0.5f, -0.5f, size, size);
					g.FillRectangle(hoverBrush, -0.5f, -0.5f, size, size);

					if (_autoUploadPaused)
					{
						using (Icon icon = new Icon(Resources.warning_blue, new Size(size,size)))
							g.DrawIcon(icon, new Rectangle(0, 0, size, size));
					}

					_notifyIcon.Icon = Icon.FromHandle(output.GetHicon());

					// The timer keeps running only while the glow is mid-fade; once it reaches 0
					// or 1 the icon no longer changes.
					if (_glowOpacity <= 0f || _glowOpacity >= 1f)
						_animationTimer.Stop();
					break;

				case IconState.Offline:
					g.FillRectangle(normalBrush, -0.5f, -0.5f, size, size);
					g.FillRectangle(hoverBrush, -0.5f, -0.5f, size, size);

					using (Icon icon = new Icon(Resources.warning, new Size(size, size)))
						g.DrawIcon(icon, new Rectangle(0, 0, size, size));
				
					_notifyIcon.Icon = Icon.FromHandle(output.GetHicon());

					if (_glowOpacity <= 0f || _glowOpacity >= 1f)
						_animationTimer.Stop();
					break;

				// Attention ignores the glow entirely and stops the timer after one draw.
				case IconState.Attention:
					g.FillRectangle(normalBrush, -0.5f, -0.5f, size, size);
				
					using (Icon icon = new Icon(Resources.warning_blue, new Size(size, size)))
					{
						for (int i = 0; i < 6; i++)
						{
							g.DrawIcon(icon, new Rectangle(0, 0, size, size));
						}
					}

					_notifyIcon.Icon = Icon.FromHandle(output.GetHicon());

					_animationTimer.Stop();
					break;
			}

			normalBrush.Dispose();
			hoverBrush.Dispose();
			glow.Dispose();
			gn.Dispose();
			gh.Dispose();
			g.Dispose();
			normal.Dispose();
			hover.Dispose();
			output.Dispose();
			// The tray keeps its own copy of the icon, so the handle of the one just replaced is freed.
			if (_iconHandle != IntPtr.Zero)
				DestroyIcon(_iconHandle);
			_iconHandle = _notifyIcon.Icon.Handle;
		}

		/// <summary>
		/// Handle of the icon currently shown in the tray, destroyed on the next redraw; it is zero
		/// before the first draw.
		/// </summary>
		private IntPtr _iconHandle;

		[DllImport("user32.dll")]
		private static extern bool DestroyIcon(IntPtr handle);
		#endregion

		#region IDisposable Members

		/// <summary>
		/// Does nothing if the icon was never shown.
		/// </summary>
		public void Dispose()
		{
			if (_notifyIcon == null) return;
			_notifyIcon.Dispose();
		}

		#endregion
	}
}
