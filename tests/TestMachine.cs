using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GaldaLia.Tests
{
    /// <summary>
    /// Points this test process at a machine of its own, as stubs/run does for the program: a
    /// registry folder, a SystemRoot holding the secedit stand-in, and the workgroup machine file.
    /// Each test class calls Prepare first, before the registry or the log is touched.
    /// </summary>
    internal static class TestMachine
    {
        public static readonly string RepoRoot = FindRepoRoot();
        public static readonly string State = Path.Combine(Path.GetTempPath(), "galdalia-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly string MachineFile = Path.Combine(RepoRoot, "stubs", "machine.wmi");

        static TestMachine()
        {
            string system32 = Path.Combine(State, "Windows", "System32");
            Directory.CreateDirectory(system32);
            Process.Start("ln", String.Format("-s \"{0}\" \"{1}\"", Path.Combine(RepoRoot, "stubs", "secedit"), Path.Combine(system32, "secedit.exe"))).WaitForExit();
            Environment.SetEnvironmentVariable("SystemRoot", Path.Combine(State, "Windows"));
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(State, "registry"));
            Environment.SetEnvironmentVariable("GALDALIA_WMI_FILE", MachineFile);
        }

        public static void Prepare()
        {
            Environment.SetEnvironmentVariable("GALDALIA_WMI_FILE", MachineFile);
            Program.failedActions.Clear();
            StartLog();
        }

        /// <summary>
        /// A fresh log for each test; the secedit working files stay in the log root. Apart from
        /// Prepare, since Mono may initialize Declarations as soon as it compiles a method that
        /// names it, which would be before this class has set SystemRoot.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void StartLog()
        {
            Logger.Instance.LogFile = Path.Combine(State, "log", Guid.NewGuid().ToString("N") + ".log");
            Directory.CreateDirectory(Declarations.GartevoLogPath);
        }

        public static string LogText()
        {
            return File.Exists(Logger.Instance.LogFile) ? File.ReadAllText(Logger.Instance.LogFile) : "";
        }

        public static string PolicyFile
        {
            get { return Path.Combine(State, "Windows", "security", "policy.inf"); }
        }

        private static string FindRepoRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "stubs", "secedit")))
            {
                dir = dir.Parent;
            }
            return dir.FullName;
        }
    }
}
