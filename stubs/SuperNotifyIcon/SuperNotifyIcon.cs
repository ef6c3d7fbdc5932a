// Stand-in for the Zhwang.SuperNotifyIcon library: a tray icon around System.Windows.Forms.NotifyIcon.
// The notification area here gives no icon position and takes no drops, so GetLocation is null and
// the drag events are raised only where a drop target exists.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Zhwang.SuperNotifyIcon
{
    public class SuperNotifyIcon : IDisposable
    {
        public event DragEventHandler DragEnter;
        public event DragEventHandler DragDrop;
        public event EventHandler DragLeave;

        public SuperNotifyIcon()
        {
            NotifyIcon = new NotifyIcon();
        }

        public NotifyIcon NotifyIcon { get; private set; }

        public string Text
        {
            get { return NotifyIcon.Text; }
            set { NotifyIcon.Text = value; }
        }

        public Icon Icon
        {
            get { return NotifyIcon.Icon; }
            set { NotifyIcon.Icon = value; }
        }

        public Point? GetLocation()
        {
            return null;
        }

        public void InitDrop()
        {
        }

        public void Dispose()
        {
            NotifyIcon.Visible = false;
            NotifyIcon.Dispose();
        }
    }
}
