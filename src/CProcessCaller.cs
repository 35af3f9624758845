/*
 * Runs an external process and delivers its redirected standard output and error to subscribers
 * line by line, each stream read on its own thread. Start launches the process and starts a reader
 * thread for each redirected stream. The caller then writes input if needed, and either calls Stop
 * or waits with WaitForReady. WaitForReady returns the exit code only after both reader threads
 * have finished, so no output line arrives after it returns. The Process object is shared between
 * the caller and the reader threads, and every member except the constructor and the Process
 * property requires a successful Start.
 */
using System;
using System.Diagnostics;
using System.Threading;


namespace GaldaLia
{
    public class CProcessCaller
    {
        /// <summary>
        /// Handlers receive each line without its line terminator, and they run on the reader
        /// thread, not on the thread that called Start.
        /// </summary>
        public delegate void StandardOutputReadLineHandler(string lineText);
        public delegate void StandardErrorReadLineHandler(string lineText);


        private ProcessStartInfo startInfo;

        private Process process = null;

        /// <summary>
        /// Each thread is created only by Start, and only for a redirected stream. It stays null
        /// otherwise, and WaitForReady takes null to mean there is nothing to wait for.
        /// </summary>
        protected Thread ErrorThread;
        protected Thread OutputThread;

        public CProcessCaller(ProcessStartInfo startInfo)
        {
            this.startInfo = startInfo;
        }

        public Process Process
        {
            get
            {
                return process;
            }
        }

        public bool Start()
        {
            // Process.Start returns null when it starts no new process; in that case no reader
            // thread is created and the method returns false.
            process = Process.Start(startInfo);

            if (process == null)
            {
                return false;
            }
            
            // Only streams that startInfo redirects are read, because reading a stream that is not
            // redirected throws.
            if (process.StartInfo.RedirectStandardError)
            {
                ErrorThread = new Thread(MonitorStandardError);
                ErrorThread.Start();
            }
            if (process.StartInfo.RedirectStandardOutput)
            {
                OutputThread = new Thread(MonitorStandardOutput);
                OutputThread.Start();
            }

            return true;
        }        

        /// <summary>
        /// Has no effect once the process has exited, and in that case the handle stays open.
        /// Otherwise it closes input if that is redirected, kills the process, waits for it to end
        /// and releases the handle.
        /// </summary>
        public void Stop()
        {
            if (!process.HasExited)
            {
                if(process.StartInfo.RedirectStandardInput)
                    process.StandardInput.Close();
                process.Kill();
                process.WaitForExit();
                process.Close();
            }
        }

        /// <summary>
        /// Lines read before a handler is attached are dropped, so subscribe before calling Start.
        /// </summary>
        public event StandardOutputReadLineHandler StandardOutputReadLine;
        public event StandardErrorReadLineHandler StandardErrorReadLine;

        /// <summary>
        /// ReadLine returns null at end of stream, which happens once the process has closed its
        /// output, and that ends this thread. Any exception also ends the thread and is logged.
        /// </summary>
        private void MonitorStandardOutput()
        {
            try
            {
                string nextline = process.StandardOutput.ReadLine();
                while (nextline != null)
                {
                    if (StandardOutputReadLine != null)
                    {
                        StandardOutputReadLine(nextline);
                    }
                    nextline = process.StandardOutput.ReadLine();
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.WriteError("GaldaLia.CProcessCaller.MonitorStandardOutput: {0}", ex.Message);
            }
        }
            
        private void MonitorStandardError()
        {
            try
            {
                string nextline = process.StandardError.ReadLine();
                while (nextline != null)
                {
                    if (StandardErrorReadLine != null)
                    {
                        StandardErrorReadLine(nextline);
                    }
                    nextline = process.StandardError.ReadLine();
                }
            }
            catch (Exception ex)
            {
                // Failures on the error stream go to the console, not to Logger.
                Console.WriteLine("Exception :" + ex.Message + ex.StackTrace);
            }
        }

        /// <summary>
        /// Requires RedirectStandardInput in the start info; neither write method flushes
        /// explicitly.
        /// </summary>
        public void WriteStandardInput(string text)
        {
            process.StandardInput.Write(text);
        }

        public void WriteStandardInputLine(string textLine)
        {
            process.StandardInput.WriteLine(textLine);
        }

        /// <summary>
        /// The timeout is in milliseconds, and zero or a negative value waits with no limit. For
        /// example, 5000 waits at most five seconds before the timeout branch kills the process and
        /// throws.
        /// </summary>
        public int WaitForReady(int timeout)
        {
            int exitCode;

            bool ret = true;
            if (timeout > 0)
            {
                ret = process.WaitForExit(timeout);
            }
            else
            {
                process.WaitForExit();
            }
            if (ret)
            {
                // Read before Close at the end, because ExitCode is no longer available once the
                // process handle is released.
                exitCode = process.ExitCode;

                // Check that we got all output and error messages.
                bool busy = false;
                // Polls every 100 ms until both reader threads have ended, so every line has
                // reached the handlers before the method returns; a reader that never ends keeps
                // this loop running.
                do
                {
                    busy = false;
                    Thread.Sleep(100);
                    if (ErrorThread != null)
                    {
                        if (ErrorThread.IsAlive)
                        {
                            busy = true;
                        }
                    }
                    if (OutputThread != null)
                    {
                        if (OutputThread.IsAlive)
                        {
                            busy = true;
                        }
                    }
                } while (busy);
            }
            else
            {
                // On timeout the process is killed, its handle closed, and an exception is thrown
                // instead of returning an exit code.
                process.Kill();
                process.Close();
                throw new Exception(String.Format("Process killed {0} {1}", startInfo.FileName, startInfo.Arguments));
            }

            process.Close();

            return exitCode;
        }

    }
}
