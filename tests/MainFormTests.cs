/*
 * Runs the whole hardening and the wizard on a prepared test machine. It checks the progress
 * reports, the registry and policy files written, and the failure count the form ends with.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace GaldaLia.Tests
{
    public class MainFormTests
    {
        public MainFormTests()
        {
            TestMachine.Prepare();
        }

        [Fact]
        public void DoHardeningWritesRegistryAndPolicyAndEachPartReaches100()
        {
            var progress = new List<int>();
            MainForm.DoHardening(progress.Add);

            // Each of the four parts must end its own progress at 100.
            Assert.Equal(4, progress.Count(p => p == 100));
            // 51 reports in all, split per part in DoHardening's order.
            Assert.Equal(14 + 7 + 1 + 29, progress.Count);
            // A DWord reads back as an int, while AllocateCDRoms is stored as a string.
            Assert.Equal(1, Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", "EnableLUA", null));
            Assert.Equal("1", Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon", "AllocateCDRoms", null));
            string policy = File.ReadAllText(TestMachine.PolicyFile);
            Assert.Contains("MinimumPasswordLength = 10", policy);
            Assert.Contains("SeDenyNetworkLogonRight = *S-1-5-32-546,*S-1-5-7", policy);
            // MainForm later shows this same count as ErrorCode.
            Assert.Equal(7, Program.failedActions.Count);
        }

        /// <summary>
        /// A depth-first search for the first Button; the form has one, the Next button inside its
        /// bottom panel.
        /// </summary>
        private static Button FindButton(Control parent)
        {
            return parent.Controls.OfType<Button>().FirstOrDefault()
                ?? parent.Controls.Cast<Control>().Select(FindButton).FirstOrDefault(b => b != null);
        }

        [Fact]
        public void WizardKeepsItsButtonDisabledWhileHardeningAndEndsWithTheFailureCount()
        {
            using (var form = new MainForm())
            {
                form.Show();
                var button = FindButton(form);
                Assert.True(button.Enabled);
                Assert.Equal(Resource.ApplyChangeButtonText, button.Text);

                // The click runs the disclaimer branch at once; the new ProgressPage cannot
                // proceed, so the button is disabled.
                button.PerformClick();
                Assert.False(button.Enabled);
                // The close is cancelled because the worker is still busy.
                form.Close();
                Assert.True(form.Visible);

                var deadline = DateTime.Now.AddMinutes(3);
                // DoEvents pumps the messages that carry ProgressChanged and RunWorkerCompleted to
                // this thread; three minutes bound the wait.
                while (!button.Enabled && DateTime.Now < deadline)
                {
                    Application.DoEvents();
                }
                Assert.True(button.Enabled);
                Assert.Equal(Resource.OkButtonText, button.Text);
                Assert.Equal(7, form.ErrorCode);
                Assert.Equal(Program.failedActions.Count, form.ErrorCode);
                // The run is over, so this close goes through; the button is not clicked again, so
                // no reboot is offered.
                form.Close();
            }
        }
    }
}
