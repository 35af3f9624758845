/*
 * Checks that each part logs the value a setting held before changing it. It applies the same
 * setting twice and looks in the log for the first value being reported as the "before" of the
 * second.
 */
using Microsoft.Win32;
using Xunit;

namespace GaldaLia.Tests
{
    public class BeforeValuesTests
    {
        public BeforeValuesTests()
        {
            TestMachine.Prepare();
        }

        [Fact]
        public void EachPartLogsTheValueAsItWasBeforeItsChange()
        {
            var registry = new LGPORegistryPolicies(p => { });
            // The value is absent at first, so the first write logs an empty before value and the
            // second logs the 1 that the first wrote.
            registry.SetRegistryPoliciesAndLog(@"HKEY_LOCAL_MACHINE\SOFTWARE\GaldaLiaBefore", "Value", "1", RegistryValueKind.DWord, "Value", "On");
            registry.SetRegistryPoliciesAndLog(@"HKEY_LOCAL_MACHINE\SOFTWARE\GaldaLiaBefore", "Value", "0", RegistryValueKind.DWord, "Value", "Off");
            Assert.Contains(@"GaldaLiaBefore!Value = 1' (before change: '')", TestMachine.LogText());
            Assert.Contains(@"GaldaLiaBefore!Value = 0' (before change: '1')", TestMachine.LogText());

            var rights = new LGPOUserRightsWithSecedit(p => { });
            // An empty SID list sets the right to no one; the second call's log shows the first
            // call's list as its before value.
            rights.SetUserRightsWithSeceditAndLog("SeBackupPrivilege", "*S-1-5-32-544", "Back up files and directories", "Administrators");
            rights.SetUserRightsWithSeceditAndLog("SeBackupPrivilege", "", "Back up files and directories", "No one");
            Assert.Contains("'SeBackupPrivilege = *S-1-5-32-544' (before change: 'SeBackupPrivilege = ')", TestMachine.LogText());
            Assert.Contains("'SeBackupPrivilege = ' (before change: 'SeBackupPrivilege = *S-1-5-32-544')", TestMachine.LogText());

            var policies = new LGPOSecurityPoliciesWithSecedit(p => { });
            policies.SetSecurityPoliciesWithSeceditAndLog();
            policies.SetSecurityPoliciesWithSeceditAndLog();
            string log = TestMachine.LogText();
            // Only the second call's export block, from its last "values before change:" to the
            // next "Change Policies:", is searched, so it must show the length of 10 that the
            // first call applied.
            int lastExport = log.LastIndexOf("values before change:");
            Assert.Contains("MinimumPasswordLength = 10", log.Substring(lastExport, log.IndexOf("Change Policies:", lastExport) - lastExport));
            Assert.Empty(Program.failedActions);
        }
    }
}
