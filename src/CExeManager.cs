using System;
using System.Diagnostics;
using System.Text;

namespace GaldaLia
{
    /// <summary>
    /// Runs a program through CProcessCaller and gathers the lines of its output and error.
    /// </summary>
    public class CExeManager
    {
        private readonly StringBuilder standardOutputs = new StringBuilder();
        private readonly StringBuilder standardErrors = new StringBuilder();

        public string StandardOutputs
        {
            get { return standardOutputs.ToString(); }
        }

        public string StandardErrors
        {
            get { return standardErrors.ToString(); }
        }

        /// <summary>
        /// Starts the program, waits for it up to the time that definitions gives and returns its
        /// exit code; a program that outlives that time is killed and an exception thrown.
        /// </summary>
        public int StartExe(string workingDirectory, string fileName, string arguments, bool redirectStandardOutput, bool redirectStandardError, bool showWindow, Definitions definitions)
        {
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                // Mono on Unix splits the arguments as a shell does, where a backslash escapes the
                // next character; doubled, the backslashes of Windows paths reach the program.
                arguments = arguments.Replace(@"\", @"\\");
            }
            ProcessStartInfo startInfo = new ProcessStartInfo(fileName, arguments)
            {
                WorkingDirectory = workingDirectory,
                UseShellExecute = false,
                RedirectStandardOutput = redirectStandardOutput,
                RedirectStandardError = redirectStandardError,
                CreateNoWindow = !showWindow
            };

            CProcessCaller processCaller = new CProcessCaller(startInfo);
            processCaller.StandardOutputReadLine += line => standardOutputs.AppendLine(line);
            processCaller.StandardErrorReadLine += line => standardErrors.AppendLine(line);
            if (!processCaller.Start())
            {
                throw new Exception(String.Format("Process not started {0} {1}", fileName, arguments));
            }
            return processCaller.WaitForReady(definitions.Timeout);
        }
    }
}
