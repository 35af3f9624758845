/*
 * Applies a fixed password and account-lockout policy by generating a security template and
 * passing it to secedit, after logging the policy as it stood before.
 * SetSecurityPoliciesWithSecedit logs a banner and calls SetSecurityPoliciesWithSeceditAndLog.
 * That method first calls ExportAndReadSecurityPoliciesWithSeceditAndLog to export and log the
 * current policy. It then writes the template to Declarations.SecpolChangedPath and runs secedit
 * in configure mode against it. The exported file and the generated file are each deleted after
 * use, and a single progress step is reported.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;

using System.Security.Principal;


namespace GaldaLia
{
    class LGPOSecurityPoliciesWithSecedit
    {
        /// <summary>
        /// Receives a percentage once per SetSecurityPoliciesWithSeceditAndLog call, on success or
        /// failure.
        /// </summary>
        private readonly Action<int> setProgressFunc;
        /// <summary>
        /// There is one step, so the first call reports 1 * 100 / 1 = 100.
        /// </summary>
        private const int NumSteps = 1;
        private int currentStep = 0;


        public LGPOSecurityPoliciesWithSecedit(Action<int> setProgressFunc)
        {
            this.setProgressFunc = setProgressFunc;
        }


        /// <summary>
        /// Exports the current security policy area and writes it to the log as the before-change
        /// picture. Failures here are only logged: nothing goes into Program.failedActions and no
        /// progress is reported, so an export problem does not stop the configure step that
        /// follows.
        /// </summary>
        public void ExportAndReadSecurityPoliciesWithSeceditAndLog()
        {
            // A leftover export is removed first so that an old file is not read below after a
            // failed export.
            if (File.Exists(Declarations.SecpolExportPath))
            {
                File.Delete(Declarations.SecpolExportPath);
            }

            try
            {
                int exeExitCode = -1;
                string exeManagerStandardOutputs = string.Empty;
                string exeManagerStandardErrors = string.Empty;
                // Only the SECURITYPOLICY area is exported, and secedit's own log for this run
                // goes to Declarations.SecpolExportLogPath.
                string options = String.Format("/export /cfg {0} /areas SECURITYPOLICY /log {1} /quiet", Declarations.SecpolExportPath, Declarations.SecpolExportLogPath);

                if (File.Exists(Declarations.SeceditPath))
                {
                    CExeManager exeManager = new CExeManager();
                    exeExitCode = exeManager.StartExe(".", Declarations.SeceditPath, options, true, true, false, new Definitions());

                    exeManagerStandardOutputs= exeManager.StandardOutputs;
                    exeManagerStandardErrors = exeManager.StandardErrors;

                    // A nonzero exit code is logged with the captured output and error streams,
                    // but the method still goes on to read the export file.
                    if (exeExitCode != 0)
                    {
                        Logger.Instance.WriteError("GaldaLia.LGPOSecurityPoliciesWithSecedit.ExportAndReadSecurityPoliciesWithSeceditAndLog Result/Error code: '{0}'", exeExitCode);
                        Logger.Instance.WriteError("GaldaLia.LGPOSecurityPoliciesWithSecedit.ExportAndReadSecurityPoliciesWithSeceditAndLog ExeManager StandardOutputs = '{0}'", exeManagerStandardOutputs);
                        Logger.Instance.WriteError("GaldaLia.LGPOSecurityPoliciesWithSecedit.ExportAndReadSecurityPoliciesWithSeceditAndLog ExeManager StandardErrors = '{0}'", exeManagerStandardErrors);
                    }
                }
                else
                {
                    Logger.Instance.WriteError("GaldaLia.LGPOSecurityPoliciesWithSecedit.ExportAndReadSecurityPoliciesWithSeceditAndLog File not found = '{0}'.", Declarations.SeceditPath);
                }

                string currentLine;
                StringBuilder multipleLines = new StringBuilder();

                // If the export file was never created, this constructor throws, and the outer
                // catch logs it; the inner catch covers only errors raised while reading lines.
                using (StreamReader secpolExport = new StreamReader(Declarations.SecpolExportPath))
                {
                    try
                    {
                        while ((currentLine = secpolExport.ReadLine()) != null)
                        {
                            // Audit and registry lines are left out of the log: any line
                            // containing "Audit" (which also covers "[Event Audit]") or "MACHINE\"
                            // is skipped. Example: a line "MinimumPasswordLength = 7" is kept.
                            if (
                                !currentLine.Contains("[Registry Values]")
                                && !currentLine.Contains("[Event Audit]")
                                && !currentLine.Contains("Audit")
                                && !currentLine.Contains("MACHINE\\")
                                )
                            {
                                multipleLines.AppendLine(currentLine);
                            }

                        }

                        Logger.Instance.WriteNormal("GaldaLia.LGPOSecurityPoliciesWithSecedit.ExportAndReadSecurityPoliciesWithSeceditAndLog values before change:" + Environment.NewLine + "{0}", multipleLines);
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.WriteError("GaldaLia.LGPOSecurityPoliciesWithSecedit.ExportAndReadSecurityPoliciesWithSeceditAndLog Exception in StreamReader: '{0}'", ex.ToString());
                    }
                    finally
                    {
                        secpolExport.Close();
                    }
                }

                // The export is deleted once it has been logged, so the next run starts without
                // it.
                if (File.Exists(Declarations.SecpolExportPath))
                {
                   File.Delete(Declarations.SecpolExportPath);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.WriteError("GaldaLia.LGPOSecurityPoliciesWithSecedit.ExportAndReadSecurityPoliciesWithSeceditAndLog Exception: '{0}'", ex.ToString());
            }
        }

        

        /// <summary>
        /// Applies the settings listed in localGroupPolicies in this order: remove the old
        /// template, export and log the current policy, write the new template, run secedit on it,
        /// then delete the template. Any exception outside the inner writer block is added to
        /// Program.failedActions together with the readable summary.
        /// </summary>
        public void SetSecurityPoliciesWithSeceditAndLog()
        {
            string localGroupPolicyGroup = "Local Group Policy -> Windows Settings -> Security Settings -> Account Policies -> Password Policy:";

            // Log for the configure run, kept under the common application data folder and
            // separate from the export step's log.
            string pathToLogFile = $"{Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)}\\Ixdalin\\VMS\\Log\\secpol.configure.log";

            if (File.Exists(Declarations.SecpolChangedPath))
            {
                File.Delete(Declarations.SecpolChangedPath);
            }

            ExportAndReadSecurityPoliciesWithSeceditAndLog();

            // Readable summary of the template below; it is logged before the change and reused in
            // failure entries, so its values must be kept in step with the template.
            string localGroupPolicies = "'Minimum Password Age' will be changed to '1 day'" + Environment.NewLine +
                                  "'Maximum Password Age' will be changed to '90 days'" + Environment.NewLine +
                                  "'Minimum Password Length' will be changed to '10 characters'" + Environment.NewLine +
                                  "'Password must meet complexity requirements' will be changed to 'Enabled'" + Environment.NewLine +
                                  "'Enforce password history' will be changed to '10 passwords remembered'" + Environment.NewLine +
                                  "'Store password using reversible encryption for all users in the domain' will be changed to 'Disabled'" + Environment.NewLine +
                                  "'Account lockout threshold' will be changed to '10 invalid logon attempts and 15 minutes for Account" + Environment.NewLine +
                                  " lockout duration and Reset account lockout counter after 15 minutes'";

            try
            {
                Logger.Instance.WriteNormal("GaldaLia.LGPOSecurityPoliciesWithSecedit.SetSecurityPoliciesWithSeceditAndLog Change Policies:" + Environment.NewLine + "{0}", localGroupPolicies);
                // Template text: the [System Access] keys carry the new values, and the [Unicode]
                // and [Version] sections give the layout secedit reads. For example,
                // MaximumPasswordAge = 90 matches '90 days' in the summary.
                string lines = @"[Unicode]" + Environment.NewLine +
                        @"Unicode = yes" + Environment.NewLine +
                        @"[System Access]" + Environment.NewLine +
                        @"MinimumPasswordAge = 1" + Environment.NewLine +
                        @"MaximumPasswordAge = 90" + Environment.NewLine +
                        @"MinimumPasswordLength = 10" + Environment.NewLine +
                        @"PasswordComplexity = 1" + Environment.NewLine +
                        @"PasswordHistorySize = 10" + Environment.NewLine +
                        @"LockoutBadCount = 10" + Environment.NewLine +
                        @"ResetLockoutCount = 15" + Environment.NewLine +
                        @"LockoutDuration = 15" + Environment.NewLine +
                        @"ClearTextPassword = 0" + Environment.NewLine +
                        @"[Version]" + Environment.NewLine +
                        @"signature=""$CHICAGO$""" + Environment.NewLine +
                        @"Revision=1";

                // append is false, so an existing file at this path is overwritten rather than
                // extended.
                using (StreamWriter secpol = new StreamWriter(Declarations.SecpolChangedPath, false))
                {
                    try
                    {
                        secpol.WriteLine(lines);
                        Logger.Instance.WriteNormal("GaldaLia.LGPOSecurityPoliciesWithSecedit.SetSecurityPoliciesWithSeceditAndLog values after change:" + Environment.NewLine + "{0}", lines);
                    }
                    catch (Exception ex)
                    {
                        // A write failure is only logged; secedit still runs afterwards, against
                        // whatever file is at the path.
                        Logger.Instance.WriteError("GaldaLia.LGPOSecurityPoliciesWithSecedit.SetSecurityPoliciesWithSeceditAndLog Exception in StreamWriter for file '{0}': Exception '{1}':" + Environment.NewLine +  "Lines to be written: '{2}'", Declarations.SecpolChangedPath, ex.ToString(), lines);
                    }
                    finally
                    {
                        secpol.Close();
                    }
                }

                int exeExitCode = -1;
                string exeManagerStandardOutputs = string.Empty;
                string exeManagerStandardErrors = string.Empty;
                // /configure applies the template, and /overwrite clears the database at
                // Declarations.LocalSdbPath first, so it holds only this template's settings
                // rather than a merge with earlier ones.
                string options = String.Format("/overwrite /configure /db {0} /cfg {1} /areas SECURITYPOLICY /log {2} /quiet", Declarations.LocalSdbPath, Declarations.SecpolChangedPath, pathToLogFile);

                if (File.Exists(Declarations.SeceditPath))
                {
                    CExeManager exeManager = new CExeManager();
                    exeExitCode = exeManager.StartExe(".", Declarations.SeceditPath, options, true, true, false, new Definitions());
                    exeManagerStandardOutputs = exeManager.StandardOutputs;
                    exeManagerStandardErrors = exeManager.StandardErrors;

                    // As in the export step, a nonzero exit code is logged but not added to
                    // Program.failedActions, and progress is still reported.
                    if (exeExitCode != 0)
                    {
                        Logger.Instance.WriteError("GaldaLia.LGPOSecurityPoliciesWithSecedit.SetSecurityPoliciesWithSeceditAndLog Result/Error code: '{0}'", exeExitCode);
                        Logger.Instance.WriteError("GaldaLia.LGPOSecurityPoliciesWithSecedit.SetSecurityPoliciesWithSeceditAndLog ExeManager StandardOutputs = '{0}'", exeManagerStandardOutputs);
                        Logger.Instance.WriteError("GaldaLia.LGPOSecurityPoliciesWithSecedit.SetSecurityPoliciesWithSeceditAndLog ExeManager StandardErrors = '{0}'", exeManagerStandardErrors);
                    }
                }
                else
                {
                    Logger.Instance.WriteError("GaldaLia.LGPOSecurityPoliciesWithSecedit.SetSecurityPoliciesWithSeceditAndLog File not found = '{0}'.", Declarations.SeceditPath);
                }

                // The generated template is removed once secedit has run.
                if (System.IO.File.Exists(Declarations.SecpolChangedPath))
                {
                    System.IO.File.Delete(Declarations.SecpolChangedPath);
                }
            }
            catch (Exception ex)
            {
                string failedAction = String.Format("{0}" + Environment.NewLine + "{1}, Error: '{2}'", localGroupPolicyGroup, localGroupPolicies, ex.Message);
                Program.failedActions.Add(failedAction);
                Logger.Instance.WriteError("{0}" + Environment.NewLine + "{1}, Error '{2}'", localGroupPolicyGroup, localGroupPolicies, ex.Message);
            }

            // Runs whether or not an exception was caught; with NumSteps 1 the first call reports
            // 100.
            currentStep++;
            setProgressFunc.Invoke(currentStep * 100 / NumSteps);
        }



        /// <summary>
        /// Entry point: logs the banner and the policy-group heading, then runs the single
        /// configure step.
        /// </summary>
        public void SetSecurityPoliciesWithSecedit()
        {
            Logger.Instance.WriteNormal("");
            Logger.Instance.WriteNormal("======================================");
            Logger.Instance.WriteNormal("'Secedit.exe: Apply Security Policies'");
            Logger.Instance.WriteNormal("======================================");

            Logger.Instance.WriteNormal("Local Group Policy -> Windows Settings -> Security Settings -> Account Policies -> Password Policy");
            SetSecurityPoliciesWithSeceditAndLog();
        }
    }
}
