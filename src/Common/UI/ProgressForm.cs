/*
 * A small window with a text label above a progress bar, driven through one-line setters and
 * closed by Stop.
 */
using System.Windows.Forms;

namespace Common.UI
{
    // the progress window of FTPData.SendPackage and DownloadPackages
    public class ProgressForm : Form
    {
        private Label label_ = new Label();
        private ProgressBar bar_ = new ProgressBar();

        public ProgressForm()
        {
            Width = 400;
            Height = 100;
            label_.Dock = DockStyle.Top;
            bar_.Dock = DockStyle.Bottom;
            Controls.Add(label_);
            Controls.Add(bar_);
        }

        public void SetTitle(string title) { Text = title; }
        public void SetText(string text) { label_.Text = text; }
        public void SetRange(int min, int max) { bar_.Minimum = min; bar_.Maximum = max; }
        /// <summary>
        /// The value must lie within the range given to SetRange, or ProgressBar throws.
        /// </summary>
        public void SetProgress(int value) { bar_.Value = value; }
        public void Stop() { Close(); }
    }
}
