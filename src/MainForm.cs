/*
 * Shows a two-page wizard and closes it after the hardening run. The constructor shows the
 * disclaimer; the first click swaps in a ProgressPage, whose background worker calls DoHardening,
 * and disables the button until the page raises Finished. OnHardeningFinished then turns the
 * failure count into ErrorCode and re-enables the button. A second click offers a reboot and
 * closes the form. OnFormClosing refuses to close while the worker is busy.
 */
using System;
using System.Drawing;
using System.Management;
using System.Windows.Forms;

namespace GaldaLia
{
    /// <summary>
    /// The wizard: the disclaimer, then the hardening with its progress and failures, then the
    /// reboot offer.
    /// </summary>
    internal class MainForm : Form
    {
        private readonly Panel pagePanel = new Panel { Dock = DockStyle.Fill };
        private readonly Button nextButton = new Button { Dock = DockStyle.Right, Width = 120 };
        private IPage currentPage;

        /// <summary>
        /// The number of failed settings; 0 while nothing was applied.
        /// </summary>
        public int ErrorCode { get; private set; }

        /// <summary>
        /// pagePanel is added before buttonPanel because WinForms docks controls from the last
        /// added to the first, so the bottom bar takes its 40 pixels before the filling panel takes
        /// what is left.
        /// </summary>
        public MainForm()
        {
            Text = Resource.Caption;
            ClientSize = new Size(640, 400);
            StartPosition = FormStartPosition.CenterScreen;
            var buttonPanel = new Panel { Dock = DockStyle.Bottom, Height = 40, Padding = new Padding(8) };
            buttonPanel.Controls.Add(nextButton);
            Controls.Add(pagePanel);
            Controls.Add(buttonPanel);
            // Enter in the window presses the same button as a click.
            AcceptButton = nextButton;
            nextButton.Text = Resource.ApplyChangeButtonText;
            nextButton.Click += OnNextButtonClick;
            // The disclaimer's CanProceed is true, so the button starts enabled.
            ShowPage(new DisclaimerPage());
        }

        /// <summary>
        /// Runs the four parts in turn; each reports its own progress from 0 to 100 and collects
        /// its failures in Program.failedActions.
        /// </summary>
        public static void DoHardening(Action<int> setProgress)
        {
            // The four parts run in this order on the worker's thread; setProgress is the worker's
            // ReportProgress, so the bar restarts from 0 for each part.
            new LGPORegistryPolicies(setProgress).SetRegistryPolicies();
            new LGPOAdministrativeTemplates(setProgress).SetAdministrativeTemplates();
            new LGPOSecurityPoliciesWithSecedit(setProgress).SetSecurityPoliciesWithSecedit();
            new LGPOUserRightsWithSecedit(setProgress).SetUserRightsWithSecedit();
        }

        private void ShowPage(IPage page)
        {
            // The cast requires each page to be a Control as well as an IPage.
            var control = (Control)page;
            control.Dock = DockStyle.Fill;
            pagePanel.Controls.Clear();
            pagePanel.Controls.Add(control);
            currentPage = page;
            // A fresh ProgressPage cannot proceed yet, so the button stays disabled until
            // OnHardeningFinished enables it again.
            nextButton.Enabled = page.CanProceed;
        }

        private void OnNextButtonClick(object sender, EventArgs e)
        {
            // Only two states exist: on the disclaimer the click starts the run; on the progress
            // page it can only come after the run has finished.
            if (currentPage is DisclaimerPage)
            {
                Logger.Instance.WriteNormal("GaldaLia.MainForm: Disclaimer was accepted by the user");
                var progressPage = new ProgressPage();
                // Finished is subscribed before Start, so the end of the run is always handled.
                progressPage.Finished += OnHardeningFinished;
                ShowPage(progressPage);
                progressPage.Start();
            }
            else
            {
                var rebootMessageText = String.Format(Resource.RebootRequiredMessage, Resource.Caption);
                if (Helper.ShowMessage(rebootMessageText, MessageBoxIcon.Question, MessageBoxButtons.YesNo) == DialogResult.Yes)
                {
                    ScheduleReboot();
                }
                // The form closes whether or not a reboot was chosen; by now the worker is idle,
                // so OnFormClosing lets it go.
                Close();
            }
        }

        private void OnHardeningFinished(object sender, EventArgs e)
        {
            // The count includes an exception message that ProgressPage added when the run threw.
            ErrorCode = Program.failedActions.Count;
            nextButton.Text = Resource.OkButtonText;
            // ProgressPage sets its finished flag before raising Finished, so this enables the
            // button.
            nextButton.Enabled = currentPage.CanProceed;
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // The window stays while the hardening runs, so that no run is cut off half done.
            var progressPage = currentPage as ProgressPage;
            // While the worker is busy every close request is cancelled, including the user's
            // close box.
            e.Cancel = progressPage != null && progressPage.IsRunning;
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Schedules a forced reboot in 45 seconds through WMI.
        /// </summary>
        private static void ScheduleReboot()
        {
            try
            {
                var searcher = new ManagementObjectSearcher("select * from Win32_OperatingSystem");
                searcher.Scope.Options.EnablePrivileges = true;
                // Each returned operating system instance gets the call; the result is only
                // logged.
                foreach (ManagementObject os in searcher.Get())
                {
                    // Timeout in seconds, comment, reason code, flags (6: forced reboot).
                    var result = os.InvokeMethod("Win32ShutdownTracker", new object[] { 45u, Resource.Caption, 0u, 6 });
                    Logger.Instance.WriteNormal("GaldaLia.MainForm.ScheduleReboot: Win32ShutdownTracker returned '{0}'", result);
                }
            }
            catch (ManagementException ex)
            {
                // A failure is logged and shown, but the caller still closes the form afterwards.
                Logger.Instance.WriteError("GaldaLia.MainForm.ScheduleReboot ManagementException: '{0}'", ex.Message);
                Helper.ShowMessage(Resource.RebootManagementException, MessageBoxIcon.Error, MessageBoxButtons.OK);
            }
            catch (UnauthorizedAccessException ex)
            {
                Logger.Instance.WriteError("GaldaLia.MainForm.ScheduleReboot UnauthorizedAccessException: '{0}'", ex.Message);
                Helper.ShowMessage(Resource.RebootUnauthorizedAccessException, MessageBoxIcon.Error, MessageBoxButtons.OK);
            }
        }
    }
}
