/*
 * Checks how an administrative template behaves when no local Group Policy object can be opened.
 * The failure must be collected with its description, the progress must still advance, and a
 * direct read must throw.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using Xunit;

namespace GaldaLia.Tests
{
    public class LGPOAdministrativeTemplatesTests
    {
        public LGPOAdministrativeTemplatesTests()
        {
            TestMachine.Prepare();
        }

        [Fact]
        public void TemplateThatFailsIsCollectedWithItsDescriptionAndAdvancesTheProgress()
        {
            // Mono has no COM, so the local Group Policy object cannot be opened here.
            var progress = new List<int>();
            // The failed template must add exactly one entry, naming the description and the
            // value, and report progress once, at 14.
            new LGPOAdministrativeTemplates(progress.Add).SetAdministrativeTemplatesAndLog(
                @"HKEY_LOCAL_MACHINE\Software\Microsoft\Windows\CurrentVersion\Policies\CredUI", "EnumerateAdministrators", "0",
                RegistryValueKind.DWord, "Enumerate administrator accounts on elevation", "Disabled");
            Assert.Contains("'Enumerate administrator accounts on elevation' set to 'Disabled', Error:", Assert.Single(Program.failedActions));
            Assert.Equal(new[] { 14 }, progress);
        }

        [Fact]
        public void ReadingASettingWithoutAGroupPolicyObjectThrowsToTheCaller()
        {
            // The setting is addressed as key!value; without a Group Policy object the read throws
            // instead of returning a default.
            Assert.ThrowsAny<Exception>(() => LGPOAdministrativeTemplates.ComputerGroupPolicyObject.GetPolicySetting(
                @"HKEY_LOCAL_MACHINE\Software\Microsoft\Windows\CurrentVersion\Policies\CredUI!EnumerateAdministrators"));
        }
    }
}
