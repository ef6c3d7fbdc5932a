/*
 * Exposes a set of desktop actions to the page's JavaScript by registering one instance with
 * CefSharp under the name "lantetia", so script calls its public methods directly. Methods that
 * touch the flyout window, the about form or the tray icon's notifications are queued onto the
 * flyout's UI thread through MainFlyout.BeginInvoke, while clipboard work uses the blocking
 * Invoke. Other calls read or write ConfigHelper settings, start external processes, or pass data
 * on to helpers such as ThumbnailHelper, ProxyHelper and NodeProcess. All shared state lives in
 * Program's static members rather than in this class.
 */
using System;
using System.Windows.Forms;
using System.Media;
using System.Diagnostics;
using Microsoft.WindowsAPICodePack;
using Microsoft.WindowsAPICodePack.Shell;
using Lantetia.UI;
using CefSharp;
using RestSharp;
using RestSharp.Serialization.Json;
using Lantetia.Helpers;

namespace Lantetia.Core
{
	class JavaScriptBridge
	{
		public JavaScriptBridge()
		{
            LogHelper.Debug("Creating JavaScriptBridge");
			// Once registered, page script reaches these methods as lantetia.resize(...),
			// lantetia.show() and so on.
			CEF.RegisterJsObject("lantetia", this);
		}

		public void resize( int width, int height)
		{
            LogHelper.Debug("JavaScriptBridge: resize(" + width + ", " + height + ")");
			// BeginInvoke queues the resize on the flyout's thread and returns at once, so the
			// script call does not wait for the window to change.
			Program.MainFlyout.BeginInvoke(new MethodInvoker(()=> { 
				Program.MainFlyout.SizeTo( width, height);
			}));
		}
		
		public void show()
		{
            LogHelper.Debug("JavaScriptBridge: show()");
			Program.MainFlyout.BeginInvoke( new MethodInvoker(()=> {
				Program.MainFlyout.Show();
			}));
		}

		public void hide()
		{
            LogHelper.Debug("JavaScriptBridge: hide()");
			Program.MainFlyout.BeginInvoke( new MethodInvoker(()=> { 
				Program.MainFlyout.Hide();
			}));
		}

		public void focus()
		{
            LogHelper.Debug("JavaScriptBridge: focus()");
			Program.MainFlyout.BeginInvoke( new MethodInvoker(()=> { 
				Program.MainFlyout.Show();
				Program.MainFlyout.Activate();
			}));
		}

		public void notify( string title, string subtitle, string info, string data)
		{
            LogHelper.Debug("JavaScriptBridge: notify(\"" + title + "\", \"" + subtitle + "\", \"" + info + "\", \"" + data + "\")");
			Program.MainFlyout.BeginInvoke( new MethodInvoker( ()=> {
				// Subtitle and info become one body joined by a line break; for example "Upload
				// done" and "3 files" give "Upload done \r\n3 files". The data argument is passed
				// through unchanged.
				Program.IconController.Notify( title, subtitle + " \r\n" + info, data);
			}));
		}

		public void setSticky( bool sticky)
		{
            LogHelper.Debug("JavaScriptBridge: setSticky(" + sticky + ")");
			Program.MainFlyout.BeginInvoke( new MethodInvoker(()=> { 
				Program.MainFlyout.Sticky = sticky;
			}));
		}
		
		public void open( string url)
		{
            LogHelper.Debug("JavaScriptBridge: open(\"" + url + "\")");
			// Only these three schemes are acted on; anything else, such as "mailto:" or a bare
			// path, is ignored without a log or error.
			if( url.StartsWith("http://") ||
                url.StartsWith("https://") ||
			    url.StartsWith("file://")) {

				// The page may not run local programs, so a file address is shown selected in its
				// folder rather than opened.
				if (url.StartsWith("file://"))
					Process.Start("explorer.exe", "/select,\"" + new Uri(url).LocalPath + "\"");
				else
					Process.Start(url);
			}
		}

		public void openProxySettings()
		{
            LogHelper.Debug("JavaScriptBridge: openProxySettings()");
			// Starts the Internet Options control panel applet with ",4" as its argument.
			Process.Start("inetcpl.cpl", ",4");
		}

		public void copy( string str)
		{
            LogHelper.Debug("JavaScriptBridge: copy(\"" + str + "\")");
			// Invoke waits until the text is on the clipboard, and the Clipboard class needs an
			// STA thread, which the flyout's UI thread provides.
			Program.MainFlyout.Invoke( new MethodInvoker(()=> { 
				Clipboard.SetText( str);
			}));
		}

		[Obsolete]
		public string version()
		{
			LogHelper.Debug("JavaScriptBridge: version()");
			return ConfigHelper.FullVersionString;
		}

		public void ding()
		{
            LogHelper.Debug("JavaScriptBridge: ding()");
			// Play loads and plays the embedded sound without blocking the caller.
			SoundPlayer sp = new SoundPlayer( Lantetia.Properties.Resources.ding);
			sp.Play();
		}

		public void tip(float r, float g, float b, float a)
		{
			LogHelper.Debug("JavaScriptBridge: tip(" + r + ", " + g + ", " + b + ", " + a + ")");
		}

		public void thumbnail(string path)
		{
			LogHelper.Debug("JavaScriptBridge: thumbnail(\"" + path + "\")");
			// The path is only handed on here; no thumbnail is returned to the caller.
			ThumbnailHelper.RequestThumbnail(path);
		}

		public void setAutolaunch(bool autolaunch)
		{
			LogHelper.Debug("JavaScriptBridge: setAutolaunch(" + autolaunch.ToString() + ")");
			ConfigHelper.AutoLaunch = autolaunch;
		}

		public bool autolaunch()
		{
			LogHelper.Debug("JavaScriptBridge: autolaunch");
			return ConfigHelper.AutoLaunch;
		}

		public void setAutoupload(bool autoupload)
		{
			LogHelper.Debug("JavaScriptBridge: setAutoupload(" + autoupload.ToString() + ")");
			ConfigHelper.AutoUpload = autoupload;
		}

		public bool autoupload()
		{
			LogHelper.Debug("JavaScriptBridge: autoupload");
			return ConfigHelper.AutoUpload;
		}

		public void setState(string state)
		{
            LogHelper.Debug("JavaScriptBridge: setState(" + state + ")");
			// Any other value, including null, since a null string falls to default, sets the icon
			// back to Normal.
			switch( state) {

				case "offline": 		Program.IconController.IconState = IconState.Offline; 		break;
				case "attention": 		Program.IconController.IconState = IconState.Attention; 		break;
				default: 				Program.IconController.IconState = IconState.Normal; 		break;
			}
		}

		public void setBusy(bool busy)
		{
			LogHelper.Debug("JavaScriptBridge: setBusy(" + busy.ToString() + ")");
			Program.MainFlyout.Busy = busy;
		}

		public void about()
		{
			LogHelper.Debug("JavaScriptBridge: about()");
			Program.MainFlyout.BeginInvoke(new MethodInvoker(() => {
				Program.AboutForm.Show();
			}));
		}

		public void quit()
		{
            LogHelper.Debug("JavaScriptBridge: quit()");
			// Application.Exit closes all open forms and ends the application's message loops.
			Application.Exit();
		}

		public void paste()
		{
            LogHelper.Debug("JavaScriptBridge: paste()");
			// The clipboard needs the STA UI thread, as in copy.
			Program.MainFlyout.Invoke( new MethodInvoker(()=> {
				IDataObject dataObj = Clipboard.GetDataObject();
				// The clipboard contents go through the same drop handling as dragged data, tagged
				// with "paste" as their source.
				NodeProcess.DropFromDataObject( dataObj, "paste");
			}));
		}

		public void filepicker()
		{
		    LogHelper.Debug("JavaScriptBridge: filepicker()");
		    Program.MainFlyout.PickFile();
		}

        public string barOrientation()
        {
            LogHelper.Debug("JavaScriptBridge: barOrientation()");
            // Bottom and any other dock value, such as Fill or None, are reported to script as
            // "bottom".
            switch( Program.IconController.Orientation)
            {
                case DockStyle.Top:    return "top";
                case DockStyle.Left:   return "left";
                case DockStyle.Right:  return "right";
                default:            return "bottom";
            }
        }

        public void inspect()
        {
            LogHelper.Debug("JavaScriptBridge: inspect()");
            Program.MainFlyout.Inspect();
        }

        public void setTooltip(string tooltip)
        {
            LogHelper.Debug("JavaScriptBridge: setTooltip(\"" + tooltip + "\")");
            Program.IconController.Tooltip = tooltip;
        }

        public string logFilename()
        {
            LogHelper.Debug("JavaScriptBridge: logFilename()");
            return LogHelper.Filename;
        }

	    public string proxy()
	    {
	        LogHelper.Debug("JavaScriptBridge: proxy()");

	        // The proxy details are serialized with RestSharp's JsonSerializer, so script receives
	        // a JSON string and must parse it itself.
	        var info = ProxyHelper.GetProxyInfo();
            var json = new JsonSerializer();

	        return json.Serialize(info);
	    }
	}
}
