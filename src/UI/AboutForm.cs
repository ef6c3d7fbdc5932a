using System;
using System.Drawing;
using System.Windows.Forms;
using Lantetia.Helpers;
using Lantetia.Properties;

namespace Lantetia.UI
{
    /// <summary>
    /// About window; created once, and a close only hides it so the bridge's about() can show it
    /// again.
    /// </summary>
    public class AboutForm : Form
    {
        private System.ComponentModel.IContainer components;
        private PictureBox pictureBox;
        private Label nameLabel;
        private Label versionLabel;
        private Button closeButton;

        public AboutForm()
        {
            InitializeComponent();
            pictureBox.Image = Resources.Icon.ToBitmap();
            versionLabel.Text = "Version " + ConfigHelper.FullVersionString;
        }

        private void closeButton_Click(object sender, EventArgs e)
        {
            Hide();
        }

        private void AboutForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
            }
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
            nameLabel = new System.Windows.Forms.Label();
            versionLabel = new System.Windows.Forms.Label();
            closeButton = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(pictureBox)).BeginInit();
            SuspendLayout();
            // 
            // pictureBox
            // 
            pictureBox.Location = new System.Drawing.Point(16, 16);
            pictureBox.Name = "pictureBox";
            pictureBox.Size = new System.Drawing.Size(32, 32);
            pictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            pictureBox.TabIndex = 0;
            pictureBox.TabStop = false;
            // 
            // nameLabel
            // 
            nameLabel.AutoSize = true;
            nameLabel.Font = new System.Drawing.Font("Tahoma", 12f);
            nameLabel.Location = new System.Drawing.Point(64, 16);
            nameLabel.Name = "nameLabel";
            nameLabel.TabIndex = 1;
            nameLabel.Text = "Lantetia";
            // 
            // versionLabel
            // 
            versionLabel.AutoSize = true;
            versionLabel.Location = new System.Drawing.Point(65, 42);
            versionLabel.Name = "versionLabel";
            versionLabel.TabIndex = 2;
            // 
            // closeButton
            // 
            closeButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            closeButton.Location = new System.Drawing.Point(197, 76);
            closeButton.Name = "closeButton";
            closeButton.Size = new System.Drawing.Size(75, 23);
            closeButton.TabIndex = 3;
            closeButton.Text = "Close";
            closeButton.UseVisualStyleBackColor = true;
            closeButton.Click += closeButton_Click;
            // 
            // AboutForm
            // 
            AcceptButton = closeButton;
            AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            ClientSize = new System.Drawing.Size(284, 111);
            Controls.Add(pictureBox);
            Controls.Add(nameLabel);
            Controls.Add(versionLabel);
            Controls.Add(closeButton);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "AboutForm";
            ShowInTaskbar = false;
            StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            Text = "About Lantetia";
            FormClosing += AboutForm_FormClosing;
            ((System.ComponentModel.ISupportInitialize)(pictureBox)).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
