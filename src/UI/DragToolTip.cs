using System;
using System.Drawing;
using System.Windows.Forms;
using Lantetia.Properties;

namespace Lantetia.UI
{
    /// <summary>
    /// Hint shown by the tray icon while an accepted item is dragged over it. It never takes the
    /// focus from the window the drag comes from.
    /// </summary>
    public class DragToolTip : Form
    {
        private System.ComponentModel.IContainer components;
        private PictureBox pictureBox;
        private Label hintLabel;

        public DragToolTip()
        {
            InitializeComponent();
            pictureBox.Image = Resources.arrow;
        }

        protected override bool ShowWithoutActivation
        {
            get { return true; }
        }

        /// <summary>
        /// Placed above the tray icon, or at the bottom-right of the working area when the icon's
        /// place is unknown.
        /// </summary>
        protected override void OnVisibleChanged(EventArgs e)
        {
            if (Visible)
            {
                var screen = SystemInformation.WorkingArea;
                Point? location = Program.IconController?.NotifyIcon?.GetLocation();
                Location = location != null
                    ? new Point(location.Value.X - Width/2, location.Value.Y - Height - 8)
                    : new Point(screen.Right - Width, screen.Bottom - Height);
            }
            base.OnVisibleChanged(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            pictureBox = new System.Windows.Forms.PictureBox();
            hintLabel = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(pictureBox)).BeginInit();
            SuspendLayout();
            // 
            // pictureBox
            // 
            pictureBox.Location = new System.Drawing.Point(8, 8);
            pictureBox.Name = "pictureBox";
            pictureBox.Size = new System.Drawing.Size(24, 24);
            pictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            pictureBox.TabIndex = 0;
            pictureBox.TabStop = false;
            // 
            // hintLabel
            // 
            hintLabel.AutoSize = true;
            hintLabel.Location = new System.Drawing.Point(38, 13);
            hintLabel.Name = "hintLabel";
            hintLabel.TabIndex = 1;
            hintLabel.Text = "Drop to share on Lantetia";
            // 
            // DragToolTip
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            BackColor = System.Drawing.SystemColors.Info;
            ClientSize = new System.Drawing.Size(200, 40);
            Controls.Add(pictureBox);
            Controls.Add(hintLabel);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            Name = "DragToolTip";
            ShowInTaskbar = false;
            StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            TopMost = true;
            ((System.ComponentModel.ISupportInitialize)(pictureBox)).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
