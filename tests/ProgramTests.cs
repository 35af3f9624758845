using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace GaldaLia.Tests
{
    public class ProgramTests
    {
        public ProgramTests()
        {
            TestMachine.Prepare();
        }

        private static int RunMain(string machineFile, string argument)
        {
            // The WMI stub reads its machine file from this variable.
            Environment.SetEnvironmentVariable("GALDALIA_WMI_FILE", machineFile);
            var main = typeof(Program).GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic);
            // Main is not public, so it is invoked by reflection; its return value is the exit
            // code.
            return (int)main.Invoke(null, new object[] { new[] { argument } });
        }

        private static string Machine(string productType, string partOfDomain, string version)
        {
            // Each call gets its own file, so the three machines never mix.
            string path = Path.Combine(TestMachine.State, Guid.NewGuid().ToString("N") + ".wmi");
            File.WriteAllLines(path, new[]
            {
                "Win32_OperatingSystem.ProductType=" + productType,
                "Win32_OperatingSystem.Version=" + version,
                "Win32_ComputerSystem.PartOfDomain=" + partOfDomain
            });
            return path;
        }

        [Fact]
        public void RefusalsExitBeforeAnyChangeWithTheirCodes()
        {
            // A domain controller is refused as such even though it is in a domain too; each of the
            // three prefixes, in any case, starts the unattended run, which shows no message box.
            Assert.Equal(100, RunMain(Machine("2", "True", "10.0.17763"), "/RunUnattendedAndAcceptDisclaimer"));
            // A domain member that is not a controller gives 200; a machine outside a domain on
            // 6.1 gives 300.
            Assert.Equal(200, RunMain(Machine("1", "True", "10.0.19045"), "-rununattendedandacceptdisclaimer"));
            Assert.Equal(300, RunMain(Machine("1", "False", "6.1.7601"), "--RUNUNATTENDEDANDACCEPTDISCLAIMER"));
            // The refusals come before any change, so nothing failed.
            Assert.Empty(Program.failedActions);
            Assert.Contains(Resource.WrongOSMessage, TestMachine.LogText());
        }
    }
}
