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
            foreach (var name in new[] { "SystemRoot", "MONO_REGISTRY_PATH", "GALDALIA_WMI_FILE" })
            {
                start.EnvironmentVariables.Remove(name);
            }
            start.EnvironmentVariables["GALDALIA_STATE"] = state;
            start.EnvironmentVariables["GALDALIA_EXE"] = typeof(Program).Assembly.Location;
            using (var child = Process.Start(start))
            {
                Assert.True(child.WaitForExit(300000));
                Assert.Equal(7, child.ExitCode);
            }

            // Mono's registry keeps each key's values in a values.xml of its folder.
            var values = Directory.GetFiles(Path.Combine(state, "registry", "LocalMachine"), "values.xml", SearchOption.AllDirectories)
                .SelectMany(file => XDocument.Load(file).Root.Elements("value"))
                .ToDictionary(value => (string)value.Attribute("name"), value => value.Value);
            Assert.Equal(14, values.Count);
            Assert.Equal("4", values["ConsentPromptBehaviorAdmin"]);
            Assert.Equal("0", values["AllocateDASD"]);

            string[] policy = File.ReadAllLines(Path.Combine(state, "Windows", "security", "policy.inf"));
            Assert.Contains("LockoutBadCount = 10", policy);
            Assert.Equal(29, policy.SkipWhile(line => line != "[Privilege Rights]").Skip(1).TakeWhile(line => !line.StartsWith("[")).Count());
        }

        [Fact]
        public void LogIsSwitchedOffByLogDisabledAndRotatesPastItsSize()
        {
            const string key = @"HKEY_LOCAL_MACHINE\SOFTWARE\Security Systems\Platform\ITSec";
            string log = Logger.Instance.LogFile;
            try
            {
                Registry.SetValue(key, "LogDisabled", "True");
                Logger.Instance.WriteNormal("not written");
                Assert.False(File.Exists(log));

                Registry.SetValue(key, "LogDisabled", "False");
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
                Registry.SetValue(key, "LogDisabled", "False");
                Logger.Instance.BackupFilesSize = 512000;
            }
        }
    }
}
