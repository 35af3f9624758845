/*
 * Runs the hardening on a BackgroundWorker and moves the bar as each part reports progress. When
 * the run completes, it lists every collected failure, or the success message if there are none.
 * It then marks itself able to proceed and raises Finished.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace GaldaLia
{
    /// <summary>
    /// The second wizard page: runs the hardening off the UI thread, then lists the failed
    /// settings. It can proceed only once the hardening has finished.
    /// </summary>
    internal class ProgressPage : UserControl, IPage
    {
        private readonly ProgressBar progressBar = new ProgressBar { Dock = DockStyle.Top };
        private readonly TextBox resultText = new TextBox
        {
            Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical
        };
        private readonly BackgroundWorker worker = new BackgroundWorker { WorkerReportsProgress = true };
        private bool finished;

        /// <summary>
        /// Raised on the UI thread once the hardening has finished.
        /// </summary>
        public event EventHandler Finished;

        public ProgressPage()
        {
            Controls.Add(resultText);
            Controls.Add(progressBar);
            // DoWork runs on a pool thread; ReportProgress raises ProgressChanged on the thread
            // that started the worker, so the bar is updated on the UI thread.
            worker.DoWork += (sender, e) => MainForm.DoHardening(worker.ReportProgress);
            worker.ProgressChanged += (sender, e) => progressBar.Value = e.ProgressPercentage;
            worker.RunWorkerCompleted += OnHardeningCompleted;
        }

        public Boolean CanProceed
        {
            get { return finished; }
        }

        public bool IsRunning
        {
            get { return worker.IsBusy; }
        }

        public void Start()
        {
            // RunWorkerAsync throws InvalidOperationException if the worker is already busy, so
            // Start is meant to be called once per page.
            worker.RunWorkerAsync();
        }

        private void OnHardeningCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // An exception from DoHardening arrives here as e.Error; adding its message counts it
            // as one more failure in MainForm.ErrorCode.
            if (e.Error != null)
            {
                Logger.Instance.WriteError("GaldaLia.ProgressPage.OnHardeningCompleted Exception: '{0}'", e.Error.ToString());
                Program.failedActions.Add(e.Error.Message);
            }
            foreach (var fail in Program.failedActions)
            {
                resultText.AppendText(String.Format(Resource.ListBullet, fail) + Environment.NewLine);
            }
            if (Program.failedActions.Count == 0)
            {
                // With no failures nothing was appended, so the success text replaces the empty
                // box.
                resultText.Text = Resource.SuccessMessage;
            }
            // Set before Finished is raised, because MainForm reads CanProceed from its handler.
            finished = true;
            Finished?.Invoke(this, EventArgs.Empty);
        }
    }
}
