using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Win32;
using Xunit;

namespace GaldaLia.Tests
{
    public class StartTests
    {
        public StartTests()
        {
            TestMachine.Prepare();
        }

        [Fact]
        public void UnattendedRunOfTheBuiltProgramExitsWithTheFailedCountAndLeavesTheValues()
        {
            string state = Path.Combine(TestMachine.State, "child");
            var start = new ProcessStartInfo(Path.Combine(TestMachine.RepoRoot, "stubs", "run"), "/RunUnattendedAndAcceptDisclaimer")
            {
                UseShellExecute = false
            };
            // Removed so that the child cannot use this test's registry, system root or machine
            // file.
            foreach (var name in new[] { "SystemRoot", "MONO_REGISTRY_PATH", "GALDALIA_WMI_FILE" })
            {
                start.EnvironmentVariables.Remove(name);
            }
            start.EnvironmentVariables["GALDALIA_STATE"] = state;
            start.EnvironmentVariables["GALDALIA_EXE"] = typeof(Program).Assembly.Location;
            using (var child = Process.Start(start))
            {
                // Five minutes for the whole unattended run.
                Assert.True(child.WaitForExit(300000));
                // The exit code is the failure count, the same 7 as in the in-process run.
                Assert.Equal(7, child.ExitCode);
            }

            // Mono's registry keeps each key's values in a values.xml of its folder.
            var values = Directory.GetFiles(Path.Combine(state, "registry", "LocalMachine"), "values.xml", SearchOption.AllDirectories)
                .SelectMany(file => XDocument.Load(file).Root.Elements("value"))
                .ToDictionary(value => (string)value.Attribute("name"), value => value.Value);
            // One stored value for each of the 14 registry settings.
            Assert.Equal(14, values.Count);
            Assert.Equal("4", values["ConsentPromptBehaviorAdmin"]);
            Assert.Equal("0", values["AllocateDASD"]);

            string[] policy = File.ReadAllLines(Path.Combine(state, "Windows", "security", "policy.inf"));
            Assert.Contains("LockoutBadCount = 10", policy);
            // Counts the lines between [Privilege Rights] and the next section header, one for
            // each of the 29 user rights.
            Assert.Equal(29, policy.SkipWhile(line => line != "[Privilege Rights]").Skip(1).TakeWhile(line => !line.StartsWith("[")).Count());
        }

        [Fact]
        public void LogIsSwitchedOffByLogDisabledAndRotatesPastItsSize()
        {
            const string key = @"HKEY_LOCAL_MACHINE\SOFTWARE\Security Systems\Platform\ITSec";
            string log = Logger.Instance.LogFile;
            try
            {
                // With LogDisabled set to "True", nothing is written and the log file is not
                // created.
                Registry.SetValue(key, "LogDisabled", "True");
                Logger.Instance.WriteNormal("not written");
                Assert.False(File.Exists(log));

                Registry.SetValue(key, "LogDisabled", "False");
                // Thirty lines pass 1000 bytes, so the log rotates: the full file moves to .1.log
                // and a new one begins.
                Logger.Instance.BackupFilesSize = 1000;
                for (int i = 0; i < 30; i++)
                {
                    Logger.Instance.WriteNormal("line {0} of the rotation test", i);
                }
                string first = log.Replace(".log", ".1.log");
                Assert.True(File.Exists(first));
                Assert.True(new FileInfo(first).Length > 1000);
                Assert.True(new FileInfo(log).Length <= 1000);
                Assert.Contains("line 29 ", File.ReadAllText(log));
            }
            finally
            {
                // Restores both settings so that later tests log as usual.
                Registry.SetValue(key, "LogDisabled", "False");
                Logger.Instance.BackupFilesSize = 512000;
            }
        }

        [Fact]
        public void ProgramStartedWithoutExtensionByAUserDeniedTheLogSwitchLogsTheDenialAndRunsOn()
        {
            // Started as "GaldaLiaNoExtension" by nobody, who may not read the ITSec key (Mono
            // keeps key folders in lower case), on a domain controller, which ends the run early.
            string dir = Path.Combine(TestMachine.State, "noextension");
            string itsec = Path.Combine(dir, "registry", "LocalMachine", "software", "security systems", "platform", "itsec");
            Directory.CreateDirectory(itsec);
            // An empty key that chmod 000 below makes unreadable for the user running the child.
            File.WriteAllText(Path.Combine(itsec, "values.xml"), "<values/>");
            string exe = Path.Combine(dir, "GaldaLiaNoExtension");
            File.Copy(typeof(Program).Assembly.Location, exe);
            File.Copy(typeof(Program).Assembly.Location + ".config", exe + ".config");
            File.WriteAllText(Path.Combine(dir, "dc.wmi"), "Win32_OperatingSystem.ProductType=2");
            // GartevoLogPath is written with backslashes, and they become slashes here.
            string logDir = Path.Combine(Declarations.GartevoLogPath.Replace('\\', '/'), "GaldaLiaNoExtension");
            Directory.CreateDirectory(logDir);
            Process.Start("chmod", String.Format("000 \"{0}\"", Path.Combine(itsec, "values.xml"))).WaitForExit();
            // Open to all, so that the unprivileged child can still write its log.
            Process.Start("chmod", String.Format("777 \"{0}\"", logDir)).WaitForExit();
            // Runs as uid and gid 65534 with no groups; xvfb-run gives the window a display.
            var start = new ProcessStartInfo("setpriv", String.Format("--reuid=65534 --regid=65534 --clear-groups xvfb-run -a mono \"{0}\" /RunUnattendedAndAcceptDisclaimer", exe))
            {
                UseShellExecute = false
            };
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(dir, "registry");
            start.EnvironmentVariables["GALDALIA_WMI_FILE"] = Path.Combine(dir, "dc.wmi");
            try
            {
                using (var child = Process.Start(start))
                {
                    Assert.True(child.WaitForExit(120000));
                    // 100 is the domain controller code, so the run went on past the denied log
                    // switch.
                    Assert.Equal(100, child.ExitCode);
                }
                string log = File.ReadAllText(Path.Combine(logDir, "GaldaLiaNoExtension.log"));
                // The denial is logged as an error, not treated as fatal.
                Assert.Contains("ERROR Disable Log Error : ", log);
                Assert.Contains("ERROR GaldaLia.ErrorCode: 100", log);
            }
            finally
            {
                // The log folder lies outside the test state, so it is removed here.
                Directory.Delete(logDir, true);
            }
        }
    }
}
