/*
 * Shows a crash dialog for an unhandled exception and logs that exception once per process. The
 * constructor picks the fonts and sends the log entry. Load draws a DPI-scaled icon and writes the
 * message into a read-only rich text box. The details link appends the exception message and stack
 * trace, and the recovery button resets a registry value before calling the update helper. The
 * box's ContentsResized handler changes the form's height so appended text fits without scroll
 * bars, and the two fonts are disposed with the form.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading;
using System.Windows.Forms;
using Lantetia.Helpers;
using Lantetia.Properties;
using Microsoft.Win32;

namespace Lantetia.UI
{
    public class ErrorForm : Form
    {
        private readonly Exception _exception;
        private readonly Font _large;
        private readonly Font _normal;
        /// <summary>
        /// Static, so it is shared by every ErrorForm in the process: only the first form
        /// constructed sends the log entry, and later forms only display.
        /// </summary>
        private static bool _reported;
        private System.ComponentModel.IContainer components;
        private Panel buttonPanel;
        private Button closeButton;
        private Splitter splitter;
        private RichTextBox richTextBox;
        private Panel messagePanel;
        private PictureBox pictureBox;
        private LinkLabel detailsLinkLabel;
        private Button recoveryButton;

        public ErrorForm(Exception e)
        {
            InitializeComponent();
            _exception = e;

            // Without Segoe UI the form falls back to Tahoma, one point smaller at both sizes.
            if (FontExists("Segoe UI"))
            {
                _large = new Font("Segoe UI", 13f);
                _normal = new Font("Segoe UI", 9f);
            }
            else
            {
                _large = new Font("Tahoma", 12f);
                _normal = new Font("Tahoma", 8f);
            }

            if (!_reported)
            {
                _reported = true;

                const string tag = "uncaught exception";

                // The entry is built from three groups, nested as local, shared and server in a
                // single LogHelper.Error call: exception details, then build, uptime and
                // entry-assembly path, then machine environment.
                var local = new
                    {
                        ex = e.GetType().FullName,
                        msg = e.Message,
                        trace = e.GetType().FullName + ": " + e.Message + "\n" + e.StackTrace,
                        data = e.Data
                    };

                var shared = new
                {
                    ch = ConfigHelper.FullVersionString,
                    lu = Program.Uptime.TotalSeconds + "s",
                    entry = System.Reflection.Assembly.GetEntryAssembly().Location
                };

                var server = new
                {
                    os = Environment.OSVersion.VersionString,
                    culture = Thread.CurrentThread.CurrentCulture.EnglishName,
                    host = Environment.MachineName
                };

                LogHelper.Error(tag, new { local, shared, server }, LogLocation.LocalAndRemote);
            }
        }

        private void closeButton_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// GDI+ substitutes another family when the requested one is missing, so a Name that
        /// differs from the request means the font isn't installed. The probe font is disposed at
        /// once.
        /// </summary>
        private bool FontExists(string name)
        {
            using (var font = new Font(name, 9))
                return font.Name == name;
        }

        /// <summary>
        /// Styles only the newly appended range. For example, with 10 characters present, appending
        /// "abc\n" selects start 10, length 4. SelectionLength is then reset to 0 so nothing stays
        /// highlighted.
        /// </summary>
        private void AppendText(RichTextBox box, Color color, Font font, string text)
        {
            int start = box.TextLength;
            box.AppendText(text);
            int end = box.TextLength;

            box.Select(start, end - start);
            {
                box.SelectionColor = color;
                box.SelectionFont = font;
                box.SelectionLength = 0;
            }
        }

        private void ErrorForm_Load(object sender, EventArgs e)
        {
            // Scale is horizontal DPI over 96. For example, 144 DPI gives 1.5, so the bitmap is
            // 48×48 and the icon is drawn into a transparent ARGB background.
            double scale;
            using (var graphics = CreateGraphics())
                scale = (graphics.DpiX / 96d);

            var bm = new Bitmap((int)(32 * scale), (int)(32 * scale), PixelFormat.Format32bppArgb);
            Graphics bmg = Graphics.FromImage(bm);
            bmg.Clear(Color.Transparent);

            bmg.DrawIcon(Resources.Icon, new Rectangle(0, 0, bm.Width, bm.Height));
            bmg.Dispose();
            pictureBox.Image = bm;

            closeButton.Font = _normal;
            recoveryButton.Font = _normal;

            // Hooked before any text is appended, so each append can resize the form.
            richTextBox.ContentsResized += detailsBox_ContentsResized;

            AppendText(richTextBox, Color.FromArgb(26, 49, 126), _large,
                       "Lantetia encountered a problem and had to be closed.\n");
            AppendText(richTextBox, SystemColors.ControlText, _normal, "\n");
            AppendText(
                richTextBox, SystemColors.ControlText, _normal,
                "After closing this window, try reopening Lantetia from the Start Menu. " +
                "If the problem persists, a software recovery might be able fix it.\n");

            AcceptButton = closeButton;

            detailsLinkLabel.LinkColor = Color.FromArgb(0, 101, 202);
            detailsLinkLabel.Font = _normal;

            CenterToScreen();
            BringToFront();
            Focus();
        }

        private void detailsBox_ContentsResized(object sender, ContentsResizedEventArgs e)
        {
            // Adds the gap between content height and box height. For example, content 150 with a
            // box of 110 adds 40 pixels. The box is anchored on all sides, so it grows with the
            // form, and shrinking content makes the form smaller.
            Height = Height + (e.NewRectangle.Height - richTextBox.Height);
        }

        private void detailsLinkLabel_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            AppendText(
                richTextBox, Color.Gray, _normal,
                "\n" + _exception.Message + "\n");
            AppendText(richTextBox, Color.Gray, _normal, _exception.StackTrace + "\n");

            // Hiding the link keeps the details from being appended twice. Recentering is needed
            // because the height changed.
            detailsLinkLabel.Hide();
            CenterToScreen();
        }

        private void recoveryButton_Click(object sender, EventArgs e)
        {
            // CreateSubKey opens the key under the current user, or creates it if absent, before
            // the version value is overwritten.
            RegistryKey key = Registry.CurrentUser.CreateSubKey(
                @"SOFTWARE\Lantetia\Lantetia", RegistryKeyPermissionCheck.ReadWriteSubTree);
            if (key != null)
            {
                key.SetValue("LastVersionExecuted", "0.0.0");
                key.Close();
            }

            UpdateHelper.Kill();
            UpdateHelper.CheckForUpdates(false);
            Close();
        }

        /// <summary>
        /// The fonts aren't in components, so they are disposed separately, and only when disposing
        /// is true.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
            if (disposing)
            {
                _large.Dispose();
                _normal.Dispose();
            }
        }

        /// <summary>
        /// The button panel and a one-pixel disabled splitter dock to the bottom, and the message
        /// panel is anchored on all sides above them. Dpi auto-scaling scales this 96-DPI layout.
        /// </summary>
        private void InitializeComponent()
        {
            buttonPanel = new System.Windows.Forms.Panel();
            recoveryButton = new System.Windows.Forms.Button();
            detailsLinkLabel = new System.Windows.Forms.LinkLabel();
            closeButton = new System.Windows.Forms.Button();
            splitter = new System.Windows.Forms.Splitter();
            richTextBox = new System.Windows.Forms.RichTextBox();
            messagePanel = new System.Windows.Forms.Panel();
            pictureBox = new System.Windows.Forms.PictureBox();
            buttonPanel.SuspendLayout();
            messagePanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(pictureBox)).BeginInit();
            SuspendLayout();
            // 
            // buttonPanel
            // 
            buttonPanel.BackColor = System.Drawing.SystemColors.Control;
            buttonPanel.Controls.Add(recoveryButton);
            buttonPanel.Controls.Add(detailsLinkLabel);
            buttonPanel.Controls.Add(closeButton);
            buttonPanel.Dock = System.Windows.Forms.DockStyle.Bottom;
            buttonPanel.Location = new System.Drawing.Point(0, 143);
            buttonPanel.Name = "buttonPanel";
            buttonPanel.Size = new System.Drawing.Size(435, 46);
            buttonPanel.TabIndex = 0;
            // 
            // recoveryButton
            // 
            recoveryButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            recoveryButton.Location = new System.Drawing.Point(215, 11);
            recoveryButton.Name = "recoveryButton";
            recoveryButton.Size = new System.Drawing.Size(127, 23);
            recoveryButton.TabIndex = 2;
            recoveryButton.Text = "Software Recovery";
            recoveryButton.UseVisualStyleBackColor = true;
            recoveryButton.Click += recoveryButton_Click;
            // 
            // detailsLinkLabel
            // 
            detailsLinkLabel.AutoSize = true;
            detailsLinkLabel.LinkColor = System.Drawing.Color.RoyalBlue;
            detailsLinkLabel.Location = new System.Drawing.Point(13, 16);
            detailsLinkLabel.Name = "detailsLinkLabel";
            detailsLinkLabel.Size = new System.Drawing.Size(89, 13);
            detailsLinkLabel.TabIndex = 1;
            detailsLinkLabel.TabStop = true;
            detailsLinkLabel.Text = "Technical Details";
            detailsLinkLabel.LinkClicked += detailsLinkLabel_LinkClicked;
            // 
            // closeButton
            // 
            closeButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            closeButton.Location = new System.Drawing.Point(348, 11);
            closeButton.Name = "closeButton";
            closeButton.Size = new System.Drawing.Size(75, 23);
            closeButton.TabIndex = 0;
            closeButton.Text = "Close";
            closeButton.UseVisualStyleBackColor = true;
            closeButton.Click += closeButton_Click;
            // 
            // splitter
            // 
            splitter.BackColor = System.Drawing.SystemColors.ControlDark;
            splitter.Dock = System.Windows.Forms.DockStyle.Bottom;
            splitter.Enabled = false;
            splitter.Location = new System.Drawing.Point(0, 142);
            splitter.Name = "splitter";
            splitter.Size = new System.Drawing.Size(435, 1);
            splitter.TabIndex = 1;
            splitter.TabStop = false;
            // 
            // richTextBox
            // 
            richTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                                                                        | System.Windows.Forms.AnchorStyles.Left)
                                                                       | System.Windows.Forms.AnchorStyles.Right)));
            richTextBox.BackColor = System.Drawing.Color.White;
            richTextBox.BorderStyle = System.Windows.Forms.BorderStyle.None;
            richTextBox.Cursor = System.Windows.Forms.Cursors.Arrow;
            richTextBox.Location = new System.Drawing.Point(65, 16);
            richTextBox.Name = "richTextBox";
            richTextBox.ReadOnly = true;
            richTextBox.ScrollBars = System.Windows.Forms.RichTextBoxScrollBars.None;
            richTextBox.Size = new System.Drawing.Size(351, 110);
            richTextBox.TabIndex = 2;
            richTextBox.Text = "";
            // 
            // messagePanel
            // 
            messagePanel.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                                                                    | System.Windows.Forms.AnchorStyles.Left)
                                                                   | System.Windows.Forms.AnchorStyles.Right)));
            messagePanel.BackColor = System.Drawing.Color.White;
            messagePanel.Controls.Add(pictureBox);
            messagePanel.Controls.Add(richTextBox);
            messagePanel.Location = new System.Drawing.Point(0, 0);
            messagePanel.Name = "messagePanel";
            messagePanel.Padding = new System.Windows.Forms.Padding(16);
            messagePanel.Size = new System.Drawing.Size(435, 142);
            messagePanel.TabIndex = 3;
            // 
            // pictureBox
            // 
            pictureBox.Dock = System.Windows.Forms.DockStyle.Left;
            pictureBox.Location = new System.Drawing.Point(16, 16);
            pictureBox.Name = "pictureBox";
            pictureBox.Size = new System.Drawing.Size(32, 110);
            pictureBox.TabIndex = 3;
            pictureBox.TabStop = false;
            // 
            // ErrorForm
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            ClientSize = new System.Drawing.Size(435, 189);
            Controls.Add(splitter);
            Controls.Add(buttonPanel);
            Controls.Add(messagePanel);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "ErrorForm";
            ShowIcon = false;
            StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            Load += ErrorForm_Load;
            buttonPanel.ResumeLayout(false);
            buttonPanel.PerformLayout();
            messagePanel.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(pictureBox)).EndInit();
            ResumeLayout(false);
        }
    }
}
