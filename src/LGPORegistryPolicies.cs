/*
 * Applies a fixed list of Windows security options by writing registry values directly, logging
 * each value before and after and reporting progress through a callback the caller supplies.
 * SetRegistryPolicies is the entry point: it logs a banner and calls SetRegistryPoliciesAndLog
 * once per policy, in a fixed order. Each call reads the old value, writes the new one and adds
 * any failure to Program.failedActions. It then advances a step counter and reports it as a
 * percentage of NumSteps.
 */
using System;
using System.Linq;

using Microsoft.Win32;

using System.ServiceProcess;
using System.Security.Principal;
using System.Diagnostics;




namespace GaldaLia
{
    public class LGPORegistryPolicies
    {
        /// <summary>
        /// Receives a whole-number percentage after each policy write; it is invoked on success and
        /// failure alike.
        /// </summary>
        private readonly Action<int> setProgressFunc;
        /// <summary>
        /// Matches the number of SetRegistryPoliciesAndLog calls made by SetRegistryPolicies (nine
        /// User Account Control values plus five Devices values), so the last call reports exactly
        /// 100.
        /// </summary>
        private const int NumSteps = 14;
        /// <summary>
        /// Counts policy writes over the life of this instance and is never reset, so the
        /// percentage assumes SetRegistryPolicies runs once per instance.
        /// </summary>
        private int currentStep = 0;


        public LGPORegistryPolicies(Action<int> setProgressFunc)
        {
            this.setProgressFunc = setProgressFunc;
        }



        /// <summary>
        /// Writes one registry value and logs the change. registryHive is the full key path
        /// including its root, and registryKey is the value name inside that key, as
        /// Registry.SetValue expects. PolicyDescription and PolicyValueDescription appear only in
        /// failure messages.
        /// </summary>
        public void SetRegistryPoliciesAndLog(string registryHive, string registryKey, string valueToSet, RegistryValueKind valueKind, string PolicyDescription, string PolicyValueDescription)
        {
            // Heading placed in front of each failure entry so the failed-actions list shows where
            // the policy sits in the Local Group Policy editor.
            string localGroupPolicyGroup = "Local Group Policy -> Computer Configuration -> Windows Settings -> Security Settings -> Local Policies -> Security Options:";

            string registryValueToSetBeforeChange = String.Empty;

            try
            {

                // The current value is read first so the success log can show what it was before
                // the write; if this read throws, the write is skipped and the catch records a
                // failure.
                Helper.ReadRegistry(registryHive, registryKey, out registryValueToSetBeforeChange);


                // Registry.SetValue creates the key if it is missing. With RegistryValueKind.DWord
                // the string argument, such as "1", is converted to an integer, and a non-numeric
                // string throws into the catch below.
                Microsoft.Win32.Registry.SetValue(registryHive, registryKey, valueToSet, valueKind);




                Logger.Instance.WriteNormal("GaldaLia.LGPORegistryPolicies.SetRegistryPoliciesAndLog is now '{0}!{1} = {2}' (before change: '{3}')", registryHive, registryKey, valueToSet, registryValueToSetBeforeChange);
                Logger.Instance.WriteNormal("");
            }
            catch (Exception ex)
            {
                // The entry kept for the final summary uses the readable policy name and setting,
                // while the error log below also adds the raw value name and the value written.
                string failedAction = String.Format("{0}" + Environment.NewLine + "  {1}, Error: '{2}'", localGroupPolicyGroup, String.Format("'{0}' set to '{1}'", PolicyDescription , PolicyValueDescription), ex.Message);
                Program.failedActions.Add(failedAction);
                Logger.Instance.WriteError("{0}" + Environment.NewLine + "  {1}, Error: '{2}'", localGroupPolicyGroup, String.Format("'{0}' - '{1}' set to '{2}' - '{3}'", registryKey ,PolicyDescription , valueToSet, PolicyValueDescription), ex.Message);
            }
            // Runs after the try/catch, so a failed write still advances progress. Example:
            // integer division gives 1 * 100 / 14 = 7 after the first call and 7 * 100 / 14 = 50
            // after the seventh.
            currentStep++;
            setProgressFunc.Invoke(currentStep * 100 / NumSteps);
        }




        /// <summary>
        /// Applies every registry-based option in sequence; each informational line naming the
        /// intended setting is logged just before its call, so the log reads as intention followed
        /// by result.
        /// </summary>
        public void SetRegistryPolicies()
        {
            Logger.Instance.WriteNormal("");
            Logger.Instance.WriteNormal("=========================");
            Logger.Instance.WriteNormal("'Apply Registry Policies'");
            Logger.Instance.WriteNormal("=========================");

            Logger.Instance.WriteNormal("Local Group Policy -> Computer Configuration -> Windows Settings -> Security Settings -> Local Policies -> Security Options");
            Logger.Instance.WriteNormal("Set 'User Account Control: Admin Approval Mode for the built-in Administrator account' to -> 'Enabled'");
            // The first nine calls all target the Policies\System key and are grouped as User
            // Account Control options.
            SetRegistryPoliciesAndLog(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", @"FilterAdministratorToken", @"1", RegistryValueKind.DWord, "User Account Control: Admin Approval Mode for the built-in Administrator account", "Enabled");
            Logger.Instance.WriteNormal("Set 'User Account Control: Allow UIAccess applications to prompt for elevation without using the secure desktop' to -> 'Disabled'");
            SetRegistryPoliciesAndLog(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", @"EnableUIADesktopToggle", @"0", RegistryValueKind.DWord, "User Account Control: Allow UIAccess applications to prompt for elevation without using the secure desktop", "Disabled");
            Logger.Instance.WriteNormal("Set 'User Account Control: Behavior of the elevation prompt for administrators in Admin Approval Mode' to -> 'Prompt for consent'");
            SetRegistryPoliciesAndLog(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", @"ConsentPromptBehaviorAdmin", @"4", RegistryValueKind.DWord, "User Account Control: Behavior of the elevation prompt for administrators in Admin Approval Mode", "Prompt for consent");
            Logger.Instance.WriteNormal("Set 'User Account Control: Behavior of the elevation prompt for standard users' to -> 'Prompt for credentials on the secure desktop'");
            SetRegistryPoliciesAndLog(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", @"ConsentPromptBehaviorUser", @"1", RegistryValueKind.DWord, "User Account Control: Behavior of the elevation prompt for standard users", "Prompt for credentials on the secure desktop");
            Logger.Instance.WriteNormal("Set 'User Account Control: Detect application installations and prompt for elevation' to -> 'Enabled'");
            SetRegistryPoliciesAndLog(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", @"EnableInstallerDetection", @"1", RegistryValueKind.DWord, "User Account Control: Detect application installations and prompt for elevation", "Enabled");
            Logger.Instance.WriteNormal("Set 'User Account Control: Only elevate executables that are signed and validated' to -> 'Disabled'");
            SetRegistryPoliciesAndLog(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", @"ValidateAdminCodeSignatures", @"0", RegistryValueKind.DWord, "User Account Control: Only elevate executables that are signed and validated", "Disabled");
            Logger.Instance.WriteNormal("Set 'User Account Control: Run all administrators in Admin Approval Mode' to -> 'Enabled'");
            SetRegistryPoliciesAndLog(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", @"EnableLUA", @"1", RegistryValueKind.DWord, "User Account Control: Run all administrators in Admin Approval Mode", "Enabled");
            Logger.Instance.WriteNormal("Set 'User Account Control: Switch to the secure desktop when prompting for elevation' to -> 'Enabled'");
            SetRegistryPoliciesAndLog(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", @"PromptOnSecureDesktop", @"1", RegistryValueKind.DWord, "User Account Control: Switch to the secure desktop when prompting for elevation", "Enabled");
            Logger.Instance.WriteNormal("Set 'User Account Control: Virtualize file and registry write failures to peruser locations' to -> 'Enabled'");
            SetRegistryPoliciesAndLog(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", @"EnableVirtualization", @"1", RegistryValueKind.DWord, "User Account Control: Virtualize file and registry write failures to peruser locations", "Enabled");

            Logger.Instance.WriteNormal("");
            Logger.Instance.WriteNormal("Local Group Policy -> Computer Configuration -> Windows Settings -> Security Settings -> Local Policies -> Security Options");
            Logger.Instance.WriteNormal("Set 'Devices: Allow undock without having to log on' to -> 'Disabled'");
            // The last five calls are the Devices options; the three that target Winlogon are
            // written as String rather than DWord.
            SetRegistryPoliciesAndLog(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", @"undockwithoutlogon", @"0", RegistryValueKind.DWord, "Devices: Allow undock without having to log on", "Disabled");
            Logger.Instance.WriteNormal("Set 'Devices: Allowed to format and eject removable media' to -> 'Administrators'");
            SetRegistryPoliciesAndLog(@"HKEY_LOCAL_MACHINE\SOFTWARE\\Microsoft\Windows NT\CurrentVersion\Winlogon", @"AllocateDASD", @"0", RegistryValueKind.String, "Devices: Allowed to format and eject removable media", "Administrators");
            Logger.Instance.WriteNormal("Set 'Devices: Prevent users from installing printer drivers' to -> 'Enabled'");
            SetRegistryPoliciesAndLog(@"HKEY_LOCAL_MACHINE\System\CurrentControlSet\Control\Print\Providers\LanMan Print Services\Servers", @"AddPrinterDrivers", @"1", RegistryValueKind.DWord, "Devices: Prevent users from installing printer drivers", "Enabled");
            Logger.Instance.WriteNormal("Set 'Devices: Restrict CD-ROM access to locally logged-on user only' to -> 'Enabled'");
            SetRegistryPoliciesAndLog(@"HKEY_LOCAL_MACHINE\SOFTWARE\\Microsoft\Windows NT\CurrentVersion\Winlogon", @"AllocateCDRoms", @"1", RegistryValueKind.String, "Devices: Restrict CD-ROM access to locally logged-on user only", "Enabled");
            Logger.Instance.WriteNormal("Set 'Devices: Restrict floppy access to locally logged-on user only' to -> 'Enabled'");
            SetRegistryPoliciesAndLog(@"HKEY_LOCAL_MACHINE\SOFTWARE\\Microsoft\Windows NT\CurrentVersion\Winlogon", @"AllocateFloppies", @"1", RegistryValueKind.String, "Devices: Restrict floppy access to locally logged-on user only", "Enabled");
            
        }


    }
}
