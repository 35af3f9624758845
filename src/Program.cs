/*
 * Checks the command line and the host system, then runs the hardening either through the main
 * window or, in unattended mode, directly, and returns the process exit code. After a firewall
 * check, three checks run in order: product type, domain membership and an approved platform
 * version. Each refusal shows a message box, or only logs in unattended mode, and returns a fixed
 * code (100, 200 or 300). Otherwise the exit code is the window's ErrorCode, or the number of
 * entries in the shared failedActions list. Every return path first writes the end-of-logging
 * banner.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Reflection;

namespace GaldaLia {

	internal static class Program {

		/// <summary>
		/// Matched after a "/", "-" or "--" prefix, ignoring case.
		/// </summary>
		public const String UnattendedArgument = "RunUnattendedAndAcceptDisclaimer";
		public const string unattendedString = "!!! Running in unattended Mode !!!";

		/// <summary>
		/// Static and shared, so the hardening run can collect failures that Main then reads; its
		/// count becomes the unattended exit code.
		/// </summary>
		public static List<String> failedActions = new List<String>();

		///<summary>The main entry point for the application.</summary>
		[STAThread]
		private static Int32 Main(String[] args) {
			// Unattended mode needs exactly one argument: "-rununattendedandacceptdisclaimer"
			// matches, but the same switch followed by any second argument falls back to
			// interactive mode.
			var runUnattendedMode = (args.Length == 1) && (args[0].Equals("/" + UnattendedArgument, StringComparison.InvariantCultureIgnoreCase) || args[0].Equals("-" + UnattendedArgument, StringComparison.InvariantCultureIgnoreCase) || args[0].Equals("--" + UnattendedArgument, StringComparison.InvariantCultureIgnoreCase));
			var tVersion = Assembly.GetExecutingAssembly().GetName().Version;
			Logger.Instance.WriteNormal("=====================================================");
			Logger.Instance.WriteNormal("GARTEVO Operating System Hardening Tool, Version {0}", tVersion);
			Logger.Instance.WriteNormal("=====================================================");
			if (runUnattendedMode) {
				Logger.Instance.WriteNormal("GaldaLia.Main: {0} - Disclaimer was accepted implicitly by the user",
				 unattendedString);
			}
			// Both calls must come before any window or message box is created;
			// SetCompatibleTextRenderingDefault throws once a window exists.
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);

			var os = new OSDetector();

			// Runs before every system check and receives the mode, so it applies even when a
			// later check refuses the run.
			Helper.CheckFirewallStatus(runUnattendedMode);

			// A product type of "2" is treated as a domain controller and refused with code 100
			// before the domain-membership check runs.
			if (os.GetOSProductType() == "2") {
				Logger.Instance.WriteError("GaldaLia.Main: Helper.GetOSProductType() = 'true'");
				if (!runUnattendedMode) {
					Helper.ShowMessage(Resource.DomainControllerMessage, MessageBoxIcon.Error, MessageBoxButtons.OK);
				} else {
					Logger.Instance.WriteError("GaldaLia.Main: Helper.GetOSProductType() = {0}", Resource.DomainControllerMessage);
					Logger.Instance.WriteNormal("{0}", unattendedString);
				}
				Int32 retValErr = 100;
				Logger.Instance.WriteError("GaldaLia.ErrorCode: {0}", retValErr);
				Logger.Instance.WriteNormal("====================================================");
				Logger.Instance.WriteNormal("================== End of Logging ==================");
				Logger.Instance.WriteNormal("====================================================");
				return retValErr;
			} else {
				// Reached only for other product types; a joined machine is refused with code 200.
				if (Helper.CheckDomainJoined()) {
					Logger.Instance.WriteError("GaldaLia.Main: Helper.CheckDomainJoined() = 'true'");
					if (!runUnattendedMode) {
						Helper.ShowMessage(Resource.DomainJoinedMessage, MessageBoxIcon.Error, MessageBoxButtons.OK);
					} else {
						Logger.Instance.WriteError("GaldaLia.Main: Helper.CheckDomainJoined() = {0}", Resource.DomainJoinedMessage);
						Logger.Instance.WriteNormal("{0}", unattendedString);
					}
					var retVal = 200;
					Logger.Instance.WriteError("GaldaLia.ErrorCode: {0}", retVal);
					Logger.Instance.WriteNormal("====================================================");
					Logger.Instance.WriteNormal("================== End of Logging ==================");
					Logger.Instance.WriteNormal("====================================================");
					return retVal;
				} else {
					Logger.Instance.WriteError("GaldaLia.Main: Helper.CheckDomainJoined() -> not joined to a Domain, part of a Workgroup");
					var pVersion = os.getPlatformVersion();
					Logger.Instance.WriteNormal("GaldaLia.Main: getPlatformVersion = '{0}'", pVersion);
					// The platform version is read once and passed in, so the gate and the log
					// line below test the same value.
					if (os.IsApprovedOS(pVersion)) {
						Logger.Instance.WriteNormal("GaldaLia.Main: os.IsApprovedOS(pVersion) = '{0}'", os.IsApprovedOS(pVersion));
						// supported operating systems
						if (os.IsServer2008R2() || os.IsServer2012R2() || os.IsWin81() || os.IsWin10orHigher()) {
							Logger.Instance.WriteNormal("GaldaLia.Main: os.IsServer2008() = '{0}'", os.IsServer2008R2());
							Logger.Instance.WriteNormal("GaldaLia.Main: os.IsServer2012R2() = '{0}'", os.IsServer2012R2());
							Logger.Instance.WriteNormal("GaldaLia.Main: os.IsWin81() = '{0}'", os.IsWin81());
							Logger.Instance.WriteNormal("GaldaLia.Main: os.IsWin10orHigher() = '{0}'", os.IsWin10orHigher());
						}
						if (!runUnattendedMode) {
							Logger.Instance.WriteNormal("GaldaLia.Main: Application.Run");
							var mainForm = new MainForm();
							Application.Run(mainForm);
							// Read after Application.Run returns, that is, once the form has
							// closed, so it holds the form's final result.
							var retVal = mainForm.ErrorCode;
							Logger.Instance.WriteNormal("GaldaLia.ErrorCode: {0}", retVal);
							Logger.Instance.WriteNormal("====================================================");
							Logger.Instance.WriteNormal("================== End of Logging ==================");
							Logger.Instance.WriteNormal("====================================================");
							return retVal;
						} else {
							// Runs the hardening without creating the form; the callback ignores
							// its argument because no progress is shown in this mode.
							MainForm.DoHardening(i => {
							});
							// The count is taken before the header line is inserted, so three
							// failures give exit code 3 even though four lines are logged.
							var retVal = failedActions.Count;
							if (failedActions.Count > 0) {
								failedActions.Insert(0, "The following settings failed:" + Environment.NewLine);
								foreach (var fail in failedActions) {
									Logger.Instance.WriteNormal("GaldaLia.failedActions: {0}", fail);
								}
								Environment.ExitCode = retVal;
								Logger.Instance.WriteError("GaldaLia.ErrorCode: {0}", retVal);
							} else {
								Logger.Instance.WriteNormal("The GARTEVO Operating System Hardening Tool has finished successfully.");
								Logger.Instance.WriteNormal("GaldaLia.ErrorCode: {0}", retVal);
							}
							// The reboot notice is only logged in this mode; no message box is
							// shown.
							var rebootMessageText = string.Format(Resource.RebootRequiredMessage, Resource.Caption);
							Logger.Instance.WriteNormal("{0} - {1}", unattendedString, rebootMessageText);
							Logger.Instance.WriteNormal("====================================================");
							Logger.Instance.WriteNormal("================== End of Logging ==================");
							Logger.Instance.WriteNormal("====================================================");
							return retVal;
						}
					} else {
						Logger.Instance.WriteNormal("GaldaLia.Main: os.IsApprovedOS(pVersion) = 'false'");
						if (!runUnattendedMode) {
							Helper.ShowMessage(Resource.WrongOSMessage, MessageBoxIcon.Error, MessageBoxButtons.OK);
						} else {
							Logger.Instance.WriteError("GaldaLia.Main: Helper.CheckDomainJoined() = {0}", Resource.WrongOSMessage);
							Logger.Instance.WriteNormal("{0}", unattendedString);
						}
						// Code 300 means the platform version was not approved, whatever the
						// product type or domain state.
						var retVal = 300;
						Logger.Instance.WriteError("GaldaLia.ErrorCode: {0}", retVal);
						Logger.Instance.WriteNormal("====================================================");
						Logger.Instance.WriteNormal("================== End of Logging ==================");
						Logger.Instance.WriteNormal("====================================================");
						return retVal;
					}
				}
			}
		}
	}
}
