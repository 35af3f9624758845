using System;
using System.Management;
using System.Windows.Forms;
using Microsoft.Win32;

namespace GaldaLia
{
    /// <summary>
    /// Checks of the machine's state, registry reads and message boxes shared by the program's parts.
    /// </summary>
    internal static class Helper
    {
        private const string FirewallPolicyKey = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy";

        public static DialogResult ShowMessage(string text, MessageBoxIcon icon, MessageBoxButtons buttons)
        {
            return MessageBox.Show(text, Resource.Caption, buttons, icon);
        }

        /// <summary>
        /// True when WMI reports the machine as part of a domain.
        /// </summary>
        public static bool CheckDomainJoined()
        {
            bool partOfDomain = false;
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select PartOfDomain from Win32_ComputerSystem");
            foreach (ManagementObject queryObj in searcher.Get())
            {
                partOfDomain = Convert.ToBoolean(queryObj["PartOfDomain"]);
            }
            return partOfDomain;
        }

        /// <summary>
        /// The value's current text, empty when the key or the value is absent; an exception goes
        /// to the caller.
        /// </summary>
        public static void ReadRegistry(string keyName, string valueName, out string value)
        {
            value = Convert.ToString(Registry.GetValue(keyName, valueName, null)) ?? string.Empty;
        }

        /// <summary>
        /// Warns when the WFAS service is disabled, else for each firewall profile that is off.
        /// Returns false when a warning was given; the run goes on either way.
        /// </summary>
        public static bool CheckFirewallStatus(bool runUnattendedMode)
        {
            bool enabled = true;
            string serviceStart;
            ReadRegistry(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\MpsSvc", "Start", out serviceStart);
            // Start = 4 is a disabled service.
            if (serviceStart == "4")
            {
                WarnFirewall(Resource.FirewallNotEnabledMessage, runUnattendedMode);
                return false;
            }
            if (IsProfileOff("DomainProfile"))
            {
                WarnFirewall(Resource.FirewallDomainDisabledMessage, runUnattendedMode);
                enabled = false;
            }
            if (IsProfileOff("StandardProfile"))
            {
                WarnFirewall(Resource.FirewallPrivateDisabledMessage, runUnattendedMode);
                enabled = false;
            }
            if (IsProfileOff("PublicProfile"))
            {
                WarnFirewall(Resource.FirewallPublicDisabledMessage, runUnattendedMode);
                enabled = false;
            }
            return enabled;
        }

        private static bool IsProfileOff(string profile)
        {
            string enableFirewall;
            ReadRegistry(FirewallPolicyKey + @"\" + profile, "EnableFirewall", out enableFirewall);
            return enableFirewall == "0";
        }

        private static void WarnFirewall(string message, bool runUnattendedMode)
        {
            Logger.Instance.WriteError("GaldaLia.Helper.CheckFirewallStatus: {0}", message);
            if (!runUnattendedMode)
            {
                ShowMessage(message, MessageBoxIcon.Warning, MessageBoxButtons.OK);
            }
            else
            {
                Logger.Instance.WriteNormal("{0}", Program.unattendedString);
            }
        }
    }
}
