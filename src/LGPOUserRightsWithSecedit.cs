/*
 * Applies a fixed list of 29 user-rights assignments one at a time with secedit.exe. For each
 * right it deletes stale temporary files and exports the current policy to read the existing line
 * for the log. It then writes a one-entry security template and runs secedit in configure mode
 * restricted to user rights. Next it deletes the template and reports progress. Secedit failures
 * are only logged, while exceptions during the apply step are also added to Program.failedActions.
 * The progress counter is shared across calls, so the order and number of calls in
 * SetUserRightsWithSecedit determine the reported percentage.
 */
using System;
using System.IO;

namespace GaldaLia
{
    /// <summary>
    /// This class sets the user rights
    /// </summary>
    class LGPOUserRightsWithSecedit
    {
        /// <summary>
        /// Called after each right with an integer percentage.
        /// </summary>
        readonly Action<int> setProgressFunc;
        /// <summary>
        /// Used with integer division in the progress report: must equal the 29 rights applied
        /// below, so that the last report is 29 * 100 / 29 = 100.
        /// </summary>
        private const int NumSteps = 29;
        /// <summary>
        /// Counts calls to SetUserRightsWithSeceditAndLog on this instance; nothing resets it.
        /// </summary>
        private int currentStep;
        

        public LGPOUserRightsWithSecedit(Action<int> setProgressFunc)
        {
            this.setProgressFunc = setProgressFunc;
        }

        /// <summary>
        /// Pre hardening: Exports the security policy with Secedit.exe and reads out the value before hardening.
        /// </summary>
        /// <param name="PolicyName"></param>
        /// <param name="PolicyValue"></param>
        /// <param name="PolicyDescription"></param>
        /// <param name="PolicyValueDescription"></param>
        /// <param name="PolicyValueBeforeChange"></param>
        public void ExportAndReadUserRightsWithSeceditAndLog(string PolicyName, string PolicyValue, string PolicyDescription,
                                                             string PolicyValueDescription, out string PolicyValueBeforeChange)
        {
            // Never throws, because every failure is logged. If the export fails to produce a
            // file, the StreamReader throws, the outer catch handles it and the out value stays
            // empty.
            PolicyValueBeforeChange = "";
            // The old export is deleted first so that, if this export fails, stale content is not
            // read as the current value.
            if (File.Exists(Declarations.SecpolPath))
            {
                File.Delete(Declarations.SecpolPath);
            }
            try
            {
                int Result = -1;
                string StandardOutputs = "";
                string StandardErrors = "";
                // Exports the security policy, group membership and user rights areas into
                // SecpolPath, while secedit writes its own log to SecpolExportLogPath.
                string ArgumentsExport = string.Format("/export /cfg {0} /areas {1} /log {2} /quiet", Declarations.SecpolPath,
                            "SECURITYPOLICY GROUP_MGMT USER_RIGHTS", Declarations.SecpolExportLogPath);
                if (File.Exists(Declarations.SeceditPath))
                {
                    CExeManager cExeManager = new CExeManager();
                    Result = cExeManager.StartExe(".", Declarations.SeceditPath, ArgumentsExport, true, true, false, new Definitions());
                    StandardOutputs = cExeManager.StandardOutputs;
                    StandardErrors = cExeManager.StandardErrors;
                    // A non-zero exit is logged together with the captured output, but reading
                    // still goes ahead on whatever file exists.
                    if (Result != 0) // with any Error
                    {
                        Logger.Instance.WriteError(
                            "GaldaLia.LGPOUserRightsWithSecedit.ExportAndReadUserRightsWithSeceditAndLog Result/Error code: '{0}'",
                            Result);
                        Logger.Instance.WriteError(
                            "GaldaLia.LGPOUserRightsWithSecedit.ExportAndReadUserRightsWithSeceditAndLog ExeManager StandardOutputs = '{0}'",
                            StandardOutputs);
                        Logger.Instance.WriteError(
                            "GaldaLia.LGPOUserRightsWithSecedit.ExportAndReadUserRightsWithSeceditAndLog ExeManager StandardErrors = '{0}'",
                            StandardErrors);
                    }
                }
                else
                {
                    Logger.Instance.WriteError("GaldaLia.LGPOUserRightsWithSecedit.ExportAndReadUserRightsWithSeceditAndLog File not found = '{0}'.",
                                               Declarations.SeceditPath);
                }
                string line;
                int ValueCount = 0;

                // Read the file line by line.
                using (var file = new StreamReader(Declarations.SecpolPath))
                {
                    try
                    {
                        // Any line that contains PolicyName as a substring counts, and the last
                        // such line wins. The out value is that whole line, not only the value
                        // after the equals sign.
                        while ((line = file.ReadLine()) != null)
                        {
                            if (line.Contains(PolicyName))
                            {
                                ValueCount++;
                                PolicyValueBeforeChange = line;
                            }
                        }

                        if (ValueCount == 0) // not found
                        {
                            // PolicyValue is now empty!
                            PolicyValueBeforeChange = PolicyName + " = ";
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.WriteError(
                            "GaldaLia.LGPOUserRightsWithSecedit.ExportAndReadUserRightsWithSeceditAndLog Exception in StreamReader: '{0}'",
                            ex.ToString());
                    }
                    finally
                    {
                        file.Close();
                    }
                }

                // signing out
                if (File.Exists(Declarations.SecpolPath))
                {
                    File.Delete(Declarations.SecpolPath);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.WriteError("GaldaLia.LGPOUserRightsWithSecedit.ExportAndReadUserRightsWithSeceditAndLog Exception: '{0}'",
                                           ex.ToString());
            }
        }

        /// <summary>
        /// Informs, Backups, Sets the user right and logs
        /// </summary>
        /// <param name="PolicyName"></param>
        /// <param name="PolicyValue"></param>
        /// <param name="PolicyDescription"></param>
        /// <param name="PolicyValueDescription"></param>
        public void SetUserRightsWithSeceditAndLog(string PolicyName, string PolicyValue, string PolicyDescription, string PolicyValueDescription)
        {
            // Used only to build the failure messages in the catch block.
            string ActionSubsection = "Local Group Policy -> Computer Configuration -> Windows Settings -> Security Settings -> Local Policies -> User Rights Assignment:";
            string PolicyValueBeforeChange = string.Empty;

            Logger.Instance.WriteNormal(
                "GaldaLia.LGPOUserRightsWithSecedit.SetUserRightsWithSeceditAndLog Secedit.exe: Apply User Rights '{0}' to -> '{1}'",
                PolicyDescription, PolicyValueDescription);
            // eg. Secdetit.exe log file, the log used by Secedit.exe
            string SeceditSpecificLog = string.Format(@"{0}\{1}",
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Ixdalin\VMS\Log\secpol.configure.log");

            // Removes a leftover template so the file written below starts fresh.
            if (File.Exists(Declarations.SecpolChangedPath))
            {
                File.Delete(Declarations.SecpolChangedPath);
            }
            // The value read before the change is used only for logging and has no effect on what
            // is applied.
            ExportAndReadUserRightsWithSeceditAndLog(PolicyName, PolicyValue, PolicyDescription,
                                                        PolicyValueDescription, out PolicyValueBeforeChange);

            try
            {
                Logger.Instance.WriteNormal("GaldaLia.LGPOUserRightsWithSecedit.SetUserRightsWithSeceditAndLog Change Policy is now '{0} = {1}' (before change: '{2}')",
                    PolicyName, PolicyValue, PolicyValueBeforeChange);
                Logger.Instance.WriteNormal("");
                
                // For example, PolicyName "SeSystemtimePrivilege" with PolicyValue "*S-1-5-32-544"
                // gives the line "SeSystemtimePrivilege = *S-1-5-32-544". An empty value gives
                // "SeTcbPrivilege = ", which the callers describe as "No one". A value with
                // several entries is comma-separated.
                string lines = @"[Unicode]" + Environment.NewLine +
                               "Unicode = yes" + Environment.NewLine + 
                               "[Privilege Rights]" + Environment.NewLine +
                               PolicyName + " = " + PolicyValue + Environment.NewLine +
                               "[Version]" + Environment.NewLine +
                               "signature=\"$CHICAGO$\"" + Environment.NewLine +
                               "Revision=1";

                // The false argument overwrites the file. A write failure is only logged, and
                // secedit still runs on whatever the file then holds.
                using (StreamWriter file = new StreamWriter(Declarations.SecpolChangedPath, false))
                {
                    try
                    {
                        file.WriteLine(lines);
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.WriteError("GaldaLia.LGPOUserRightsWithSecedit.SetUserRightsWithSeceditAndLog Exception in StreamWriter for file '{0}': Exception '{1}':" + Environment.NewLine + 
                                                   "Lines to be written: '{2}'", Declarations.SecpolChangedPath, ex.ToString(), lines);
                    }
                    finally
                    {
                        file.Close();
                    }
                }

                // now secedit.exe
                int Result = -1;
                string StandardOutputs = "";
                string StandardErrors = "";

                // Applies the template to the LocalSdbPath database, limiting /areas to
                // USER_RIGHTS so that only the privilege rights section takes effect. Secedit logs
                // to a fixed file under the common application data folder.
                string ArgumentsSecedit = string.Format("/overwrite /configure /db {0} /cfg {1} /areas {2} /log {3} /quiet",
                                         Declarations.LocalSdbPath, Declarations.SecpolChangedPath, "USER_RIGHTS", SeceditSpecificLog);
                if (File.Exists(Declarations.SeceditPath))
                {
                    CExeManager cExeManager = new CExeManager();
                    Result = cExeManager.StartExe(".", Declarations.SeceditPath, ArgumentsSecedit, true, true, false, new Definitions());
                    StandardOutputs = cExeManager.StandardOutputs;
                    StandardErrors = cExeManager.StandardErrors;
                    // A non-zero exit code is only logged; it does not add to failedActions, and
                    // progress still advances.
                    if (Result != 0) // with any Error
                    {
                        Logger.Instance.WriteError("GaldaLia.LGPOUserRightsWithSecedit.SetUserRightsWithSeceditAndLog Result/Error code: '{0}'",
                                                   Result);
                        Logger.Instance.WriteError("GaldaLia.LGPOUserRightsWithSecedit.SetUserRightsWithSeceditAndLog ExeManager StandardOutputs = '{0}'",
                                                   StandardOutputs);
                        Logger.Instance.WriteError("GaldaLia.LGPOUserRightsWithSecedit.SetUserRightsWithSeceditAndLog ExeManager StandardErrors = '{0}'",
                                                   StandardErrors);
                    }
                }
                else
                {
                    Logger.Instance.WriteError("GaldaLia.LGPOUserRightsWithSecedit.SetUserRightsWithSeceditAndLog File not found = '{0}'.",
                                               Declarations.SeceditPath);
                }
                
                // sign out
                if (File.Exists(Declarations.SecpolChangedPath))
                {
                    File.Delete(Declarations.SecpolChangedPath);
                }
            }
            catch (Exception ex)
            {
                // Only exceptions thrown inside the try block, such as a failure to open the
                // template file, reach this point. failedActions gets the readable descriptions,
                // while the log line also includes the raw name and value.
                string FailedMessage = string.Format("{0}" + Environment.NewLine + "  {1}, Error: '{2}'",
                             ActionSubsection, string.Format("'{0}' set to '{1}'", PolicyDescription, PolicyValueDescription), ex.Message);

                Program.failedActions.Add(FailedMessage);

                Logger.Instance.WriteError("{0}" + Environment.NewLine + "  {1}, Error: '{2}'", ActionSubsection,
                                           string.Format("'{0}' - '{1}' set to '{2}' - '{3}'",
                                           PolicyName, PolicyDescription, PolicyValue, PolicyValueDescription), ex.Message);
            }
            // Progress advances after every right, whether it succeeded or failed. With NumSteps
            // 29, the first call reports 1*100/29 = 3, the fifteenth reports 1500/29 = 51 and the
            // twenty-ninth reports 100.
            currentStep++;
            setProgressFunc(currentStep * 100 / NumSteps);
        }

        /// <summary>
        /// Sets the user rights with secedit.exe.
        /// </summary>
        public void SetUserRightsWithSecedit()
        {
            Logger.Instance.WriteNormal("");
            Logger.Instance.WriteNormal("================================");
            Logger.Instance.WriteNormal("'Secedit.exe: Apply User Rights'");
            Logger.Instance.WriteNormal("================================");
            Logger.Instance.WriteNormal("Local Group Policy -> Computer Configuration -> Windows Settings -> Security Settings -> Local Policies -> User Rights Assignment");

            // Each call runs its own export and configure cycle, in this order, so the run starts
            // secedit 58 times. Values are comma-separated "*SID" lists, and an empty string
            // clears the right. Adding or removing a line changes the step count, which NumSteps
            // must match.
            SetUserRightsWithSeceditAndLog("SeTrustedCredManAccessPrivilege", "", "Access Credential Manager as a trusted caller", "No one");
            SetUserRightsWithSeceditAndLog("SeNetworkLogonRight", "*S-1-5-11", "Access this computer from the network", "Authenticated users");
            SetUserRightsWithSeceditAndLog("SeTcbPrivilege", "", "Act as part of the operating system", "No one");
            SetUserRightsWithSeceditAndLog("SeMachineAccountPrivilege", "", "Add workstations to domain", "No one");
            SetUserRightsWithSeceditAndLog("SeRemoteInteractiveLogonRight", "*S-1-5-32-544,*S-1-5-32-555", "Allow log on through Remote Desktop Services", "Administrators, Remote Desktop Users");
            SetUserRightsWithSeceditAndLog("SeSystemtimePrivilege", "*S-1-5-32-544", "Change the system time", "Administrators");
            SetUserRightsWithSeceditAndLog("SeTimeZonePrivilege", "*S-1-5-32-544,*S-1-5-19", "Change the time zone", "Administrators, Local Service");
            SetUserRightsWithSeceditAndLog("SeCreatePagefilePrivilege", "*S-1-5-32-544", "Create a page file", "Administrators");
            SetUserRightsWithSeceditAndLog("SeCreateTokenPrivilege", "", "Create a token object", "No one");
            SetUserRightsWithSeceditAndLog("SeCreatePermanentPrivilege", "", "Create permanent shared objects", "No one");
            SetUserRightsWithSeceditAndLog("SeDenyNetworkLogonRight", "*S-1-5-32-546,*S-1-5-7", "Deny access to this computer from the network", "Anonymous Logon, Guests");
            SetUserRightsWithSeceditAndLog("SeDenyBatchLogonRight", "*S-1-5-32-546,*S-1-5-7", "Deny log on as a batch job", "Anonymous Logon, Guests");
            SetUserRightsWithSeceditAndLog("SeDenyServiceLogonRight", "", "Deny log on as a service", "No one");
            SetUserRightsWithSeceditAndLog("SeDenyInteractiveLogonRight", "*S-1-5-32-546,*S-1-5-7", "Deny log on locally", "Anonymous Logon, Guests");
            SetUserRightsWithSeceditAndLog("SeDenyRemoteInteractiveLogonRight", "*S-1-5-32-546,*S-1-5-7", "Deny log on through Remote Desktop Services", "Anonymous Logon, Guests");
            SetUserRightsWithSeceditAndLog("SeEnableDelegationPrivilege", "", "Enable computer and user accounts to be trusted for delegation", "No one");
            SetUserRightsWithSeceditAndLog("SeRemoteShutdownPrivilege", "*S-1-5-32-544", "Force shutdown from a remote system", "Administrators");
            SetUserRightsWithSeceditAndLog("SeAuditPrivilege", "*S-1-5-19,*S-1-5-20", "Generate security audits", "Local Service, Network Service");
            SetUserRightsWithSeceditAndLog("SeIncreaseBasePriorityPrivilege", "*S-1-5-32-544", "Increase scheduling priority", "Administrators");
            SetUserRightsWithSeceditAndLog("SeLoadDriverPrivilege", "*S-1-5-32-544", "Load and unload device drivers", "Administrators");
            SetUserRightsWithSeceditAndLog("SeRelabelPrivilege", "", "Modify an object label", "No one");
            SetUserRightsWithSeceditAndLog("SeSystemEnvironmentPrivilege", "*S-1-5-32-544", "Modify firmware environment values", "Administrators");
            SetUserRightsWithSeceditAndLog("SeManageVolumePrivilege", "*S-1-5-32-544", "Perform volume maintenance tasks", "Administrators");
            SetUserRightsWithSeceditAndLog("SeProfileSingleProcessPrivilege", "*S-1-5-32-544", "Profile single process", "Administrators");
            SetUserRightsWithSeceditAndLog("SeUndockPrivilege", "*S-1-5-32-544", "Remove computer from docking station", "Administrators");
            SetUserRightsWithSeceditAndLog("SeRestorePrivilege", "*S-1-5-32-544", "Restore files and directories", "Administrators");
            SetUserRightsWithSeceditAndLog("SeShutdownPrivilege", "*S-1-5-32-544", "Shut down the system", "Administrators");
            SetUserRightsWithSeceditAndLog("SeSyncAgentPrivilege", "", "Synchronize directory service data", "No one");
            SetUserRightsWithSeceditAndLog("SeTakeOwnershipPrivilege", "*S-1-5-32-544", "Take ownership of files or other objects", "Administrators");
        }

    }
}
