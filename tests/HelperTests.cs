/*
 * Drives Helper's firewall checks and registry reads through registry values set for each test.
 * Every run is unattended, so warnings go to the log instead of message boxes.
 */
using Microsoft.Win32;
using Xunit;

namespace GaldaLia.Tests
{
    public class HelperTests
    {
        private const string ServiceKey = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\MpsSvc";
        private const string PolicyKey = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\";

        /// <summary>
        /// Each test starts from an enabled service (Start = 2) and all three profiles on, then
        /// switches off only what it checks.
        /// </summary>
        public HelperTests()
        {
            TestMachine.Prepare();
            Registry.SetValue(ServiceKey, "Start", 2);
            foreach (var profile in new[] { "DomainProfile", "StandardProfile", "PublicProfile" })
            {
                Registry.SetValue(PolicyKey + profile, "EnableFirewall", 1);
            }
        }

        [Fact]
        public void FirewallWithAllProfilesOnGivesNoWarning()
        {
            Assert.True(Helper.CheckFirewallStatus(true));
        }

        [Fact]
        public void DisabledFirewallServiceIsWarnedAboutAndTheRunGoesOn()
        {
            // Start = 4 makes CheckFirewallStatus return false before any profile is read.
            Registry.SetValue(ServiceKey, "Start", 4);
            Assert.False(Helper.CheckFirewallStatus(true));
            Assert.Contains(Resource.FirewallNotEnabledMessage, TestMachine.LogText());
        }

        [Fact]
        public void OneProfileOffIsWarnedAboutByName()
        {
            // StandardProfile is the private profile, so its warning uses the Private message.
            Registry.SetValue(PolicyKey + "StandardProfile", "EnableFirewall", 0);
            Assert.False(Helper.CheckFirewallStatus(true));
            Assert.Contains(Resource.FirewallPrivateDisabledMessage, TestMachine.LogText());
            // Only the profile that is off is warned about.
            Assert.DoesNotContain(Resource.FirewallPublicDisabledMessage, TestMachine.LogText());
        }

        [Fact]
        public void ReadRegistryGivesTheValueOrEmptyWhenAbsent()
        {
            string value;
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\GaldaLiaTest", "Present", "on");
            Helper.ReadRegistry(@"HKEY_LOCAL_MACHINE\SOFTWARE\GaldaLiaTest", "Present", out value);
            Assert.Equal("on", value);
            Helper.ReadRegistry(@"HKEY_LOCAL_MACHINE\SOFTWARE\GaldaLiaTest", "Absent", out value);
            Assert.Equal("", value);
            // A missing key gives an empty string, just as a missing value does.
            Helper.ReadRegistry(@"HKEY_LOCAL_MACHINE\SOFTWARE\GaldaLiaAbsent", "Absent", out value);
            Assert.Equal("", value);
        }
    }
}
