/*
 * A fixed-size dialog with no close box, so it goes away only when code closes it. InitProgress
 * sets the text and range and resets the bar, after which SetProgress, SetMessage and
 * SetProgressMessage update it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace WPFComponents
{
    /// <summary>
    /// The progress dialog that WaitForm runs on its own thread: a message, a progress bar and a
    /// progress message. Each setter may be called from any thread and marshals to the form's.
    /// </summary>
    public class PleaseWaitForm : Form
    {
        private readonly Label labelMessage = new Label { Dock = DockStyle.Top, Height = 40, TextAlign = ContentAlignment.MiddleCenter };
        private readonly ProgressBar progressBar = new ProgressBar { Dock = DockStyle.Top, Height = 24 };
        private readonly Label labelProgress = new Label { Dock = DockStyle.Top, Height = 24, TextAlign = ContentAlignment.MiddleCenter };

        public PleaseWaitForm()
        {
            Text = "DallaTec";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ControlBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(400, 100);
            Padding = new Padding(8);
            // All three controls dock to the top, and the one added last takes the topmost slot.
            // Adding them in reverse puts the message above the bar and the progress text below
            // it.
            Controls.Add(labelProgress);
            Controls.Add(progressBar);
            Controls.Add(labelMessage);
        }

        public void InitProgress(string msg, int min, int max)
        {
            OnFormThread(() =>
            {
                labelMessage.Text = msg;
                progressBar.Minimum = min;
                // A max below min is raised to min, so (5, 0) gives the range 5..5.
                progressBar.Maximum = Math.Max(min, max);
                progressBar.Value = progressBar.Minimum;
                labelProgress.Text = "";
            });
        }

        public void SetMessage(string msg) => OnFormThread(() => labelMessage.Text = msg);

        /// <summary>
        /// ProgressBar.Value throws outside Minimum..Maximum, so the value is clamped first: with a
        /// range of 0..10, 12 shows as 10 and -3 as 0.
        /// </summary>
        public void SetProgress(int value) => OnFormThread(() => progressBar.Value = Math.Max(progressBar.Minimum, Math.Min(progressBar.Maximum, value)));

        public void SetProgressMessage(string msg) => OnFormThread(() => labelProgress.Text = msg);

        private void OnFormThread(Action action)
        {
            // Invoke waits until the action has run on the form's thread, so the caller resumes
            // only after the change is made.
            if (InvokeRequired)
                Invoke(action);
            else
                action();
        }
    }
}
