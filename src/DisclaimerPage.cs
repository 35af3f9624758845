using System;
using System.Windows.Forms;

namespace GaldaLia
{
    /// <summary>
    /// The first wizard page: what the tool will change. Pressing "I accept" moves on.
    /// </summary>
    internal class DisclaimerPage : UserControl, IPage
    {
        public DisclaimerPage()
        {
            Controls.Add(new Label { Text = Resource.DisclaimerText, Dock = DockStyle.Fill, Padding = new Padding(10) });
        }

        public Boolean CanProceed
        {
            get { return true; }
        }
    }
}
