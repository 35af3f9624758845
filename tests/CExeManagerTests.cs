/*
 * Runs real Unix programs through CExeManager to check the exit code, the captured output and
 * error, and the kill on timeout.
 */
using System;
using Xunit;

namespace GaldaLia.Tests
{
    public class CExeManagerTests
    {
        public CExeManagerTests()
        {
            TestMachine.Prepare();
        }

        [Fact]
        public void StartExeReturnsTheExitCodeWithOutputAndErrorAndKillsAProgramPastItsTime()
        {
            var manager = new CExeManager();
            // The single-quoted Windows path must reach echo with its backslashes intact after
            // StartExe doubles them on Unix.
            int exitCode = manager.StartExe(".", "/bin/sh", "-c 'echo C:\\Windows\\secpol.inf; echo failed >&2; exit 3'", true, true, false, new Definitions());
            Assert.Equal(3, exitCode);
            Assert.Equal("C:\\Windows\\secpol.inf", manager.StandardOutputs.Trim());
            Assert.Equal("failed", manager.StandardErrors.Trim());

            var started = DateTime.Now;
            // A 500 ms timeout must end a 30 s sleep with an exception; the 20 s check shows the
            // program was not waited out.
            Assert.ThrowsAny<Exception>(() => new CExeManager().StartExe(".", "/bin/sleep", "30", true, true, false, new Definitions { Timeout = 500 }));
            Assert.True(DateTime.Now - started < TimeSpan.FromSeconds(20));
        }
    }
}
