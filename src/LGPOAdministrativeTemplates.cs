/*
 * Applies a fixed set of seven local Group Policy registry settings (credential prompt,
 * AutoPlay/AutoRun and screen saver) by writing them into the local machine's Group Policy object
 * through its COM interface. SetAdministrativeTemplates calls SetAdministrativeTemplatesAndLog
 * once per setting. That method reads the current registry value for logging, passes a
 * 'keyPath!valueName' string to ComputerGroupPolicyObject.SetPolicySetting, records failures in
 * Program.failedActions and advances the progress callback. SetPolicySetting splits the string
 * into section, subkey and value name. Then, on a dedicated STA thread, it opens the local GPO,
 * writes or deletes the value under the section's root key and saves both the machine and user
 * parts. The wrapper classes hold the COM interface pointer and turn nonzero result codes into
 * exceptions.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System.Threading;

namespace GaldaLia
{
    public partial class LGPOAdministrativeTemplates
    {
        /// <summary>
        /// Receives a percentage after each setting is attempted, and is called on the thread that
        /// runs SetAdministrativeTemplates.
        /// </summary>
        private readonly Action<int> setProgressFunc;
        /// <summary>
        /// Must equal the number of SetAdministrativeTemplatesAndLog calls in
        /// SetAdministrativeTemplates (seven) so that the last call reports exactly 100; adding a
        /// setting without raising this pushes the percentage past 100.
        /// </summary>
        private const int NumSteps = 7;
        /// <summary>
        /// Counts attempted settings on this instance and is never reset, so a second run on the
        /// same instance continues from the previous count.
        /// </summary>
        private int currentStep = 0;

        public LGPOAdministrativeTemplates(Action<int> setProgressFunc)
        {
            this.setProgressFunc = setProgressFunc;
        }

        /// <summary>
        /// registryHive is the full key path including the hive name, and registryKey is the value
        /// name; they are joined as 'path!name' for SetPolicySetting. PolicyDescription and
        /// PolicyValueDescription only feed the log and failure text.
        /// </summary>
        public void SetAdministrativeTemplatesAndLog(string registryHive, string registryKey, string valueToSet, RegistryValueKind valueKind, string PolicyDescription, string PolicyValueDescription)
        {
            string localGroupPolicyGroup = "Local Group Policy -> Computer Configuration -> Administrative Templates:";
            // Holds the prior value shown in the success log line.
            string stateBeforeChange = string.Empty;
            try
            {
                // The old value is read first so the log can show before and after; an exception
                // here skips the write and goes straight to the catch.
                Helper.ReadRegistry(registryHive, registryKey, out stateBeforeChange);
                // Example: path '...\\Policies\\CredUI' and name 'EnumerateAdministrators' become
                // '...\\Policies\\CredUI!EnumerateAdministrators', which Key splits back at the
                // '!'. A null valueToSet would delete the value instead of setting it.
                ComputerGroupPolicyObject.SetPolicySetting(String.Format("{0}!{1}", registryHive, registryKey), valueToSet, valueKind);
                Logger.Instance.WriteNormal("GaldaLia.LGPOAdministrativeTemplates.SetAdministrativeTemplatesAndLog is now '{0}!{1} = {2}' (before change: '{3}')", registryHive, registryKey, valueToSet, stateBeforeChange);
                Logger.Instance.WriteNormal("");
            }
            catch (Exception exception)
            {
                // The summary uses the readable policy name and value, e.g. 'Turn off AutoPlay'
                // set to 'Enabled all drives', while the error log below also includes the raw
                // value name and data.
                string failedActionsMessage = String.Format("{0}"+Environment.NewLine+"  {1}, Error: '{2}'", localGroupPolicyGroup, String.Format("'{0}' set to '{1}'", PolicyDescription, PolicyValueDescription), exception.Message);
                // Failures are collected instead of rethrown, so the remaining settings still run.
                Program.failedActions.Add(failedActionsMessage);
                Logger.Instance.WriteError("{0}"+Environment.NewLine+"  {1}, Error: '{2}'", localGroupPolicyGroup, String.Format("'{0}' - '{1}' set to '{2}' - '{3}'", registryKey, PolicyDescription, valueToSet, PolicyValueDescription), exception.Message);
            }

            // Runs whether or not the setting succeeded, so progress moves one step per call.
            // Example: the third call gives 3*100/7 = 300/7 = 42 with integer division, and the
            // seventh gives 100.
            currentStep++;
            setProgressFunc((currentStep * 100) / NumSteps);
        }

        /// <summary>
        /// Applies the settings in a fixed order, machine-level ones first and then user-level
        /// ones. Each block only logs and calls SetAdministrativeTemplatesAndLog, so one failing
        /// setting does not stop the others.
        /// </summary>
        public void SetAdministrativeTemplates()
        {
            // Apply Computer Configuration - Administrative Templates

            Logger.Instance.WriteNormal("");
            Logger.Instance.WriteNormal("=========================================================");
            Logger.Instance.WriteNormal("'Apply Administrative Templates - Computer Configuration'");
            Logger.Instance.WriteNormal("=========================================================");

            // Disable 'Enumerate administrator accounts on elevation'
            {
                Logger.Instance.WriteNormal("Local Group Policy -> Computer Configuration -> Administrative Templates -> Windows Components -> Credential User Interface");
                Logger.Instance.WriteNormal("GaldaLia.LGPOAdministrativeTemplates.SetAdministrativeTemplates: Status of 'Enumerate administrator accounts on elevation' is now -> 'Disabled'");
                // The data goes in as the string "0"; with the DWord kind, RegistryKey.SetValue
                // converts it and stores it as a 32-bit number.
                SetAdministrativeTemplatesAndLog(
                    "HKEY_LOCAL_MACHINE\\Software\\Microsoft\\Windows\\CurrentVersion\\Policies\\CredUI",
                    "EnumerateAdministrators",
                    "0",
                    RegistryValueKind.DWord,
                    "Enumerate administrator accounts on elevation",
                    "Disabled");
            }

            // Disable all AutoPlay
            {
                Logger.Instance.WriteNormal("Local Group Policy -> Computer Configuration -> Administrative Templates -> Windows Components -> AutoPlay Policies");
                Logger.Instance.WriteNormal("GaldaLia.LGPOAdministrativeTemplates.SetAdministrativeTemplates: Status of 'Turn off AutoPlay' is now -> 'Enabled all drives'");
                // 255 sets every bit of NoDriveTypeAutoRun, matching the 'all drives' description
                // passed below.
                SetAdministrativeTemplatesAndLog(
                    "HKEY_LOCAL_MACHINE\\Software\\Microsoft\\Windows\\CurrentVersion\\Policies\\Explorer",
                    "NoDriveTypeAutoRun",
                    "255",
                    RegistryValueKind.DWord,
                    "Turn off AutoPlay",
                    "Enabled all drives");
            }

            // Enable Default AutoRun behavior
            {
                Logger.Instance.WriteNormal("GaldaLia.LGPOAdministrativeTemplates.SetAdministrativeTemplates: Status of 'Default behavior for AutoRun' is now -> 'Enabled, do not execute any AutoRun commands'");
                SetAdministrativeTemplatesAndLog(
                    "HKEY_LOCAL_MACHINE\\Software\\Microsoft\\Windows\\CurrentVersion\\Policies\\Explorer",
                    "NoAutorun",
                    "1",
                    RegistryValueKind.DWord,
                    "Default behavior for AutoRun",
                    "Enabled, do not execute any AutoRun commands");
            }

            // Disable AutoPlay for non-volume devices
			{
				Logger.Instance.WriteNormal("GaldaLia.LGPOAdministrativeTemplates.SetAdministrativeTemplates: Status of 'Turn off AutoPlay for non-volume devices' is now -> 'Enabled'");
				// This value sits under Software\\Policies rather than
				// ...\\CurrentVersion\\Policies like the two before it; the HKEY_LOCAL_MACHINE
				// prefix still selects the Machine section.
				SetAdministrativeTemplatesAndLog(
					"HKEY_LOCAL_MACHINE\\Software\\Policies\\Microsoft\\Windows\\Explorer",
					"NoAutoplayfornonVolume",
					"1",
					RegistryValueKind.DWord,
					"Turn off AutoPlay for non-volume devices",
					"Enabled");
			}

            // Apply User Configuration - Administrative Templates

            Logger.Instance.WriteNormal("");
            Logger.Instance.WriteNormal("=====================================================");
            Logger.Instance.WriteNormal("'Apply Administrative Templates - User Configuration'");
            Logger.Instance.WriteNormal("=====================================================");

            // Enable Screensaver
            {
                Logger.Instance.WriteNormal("Local Group Policy -> User Configuration -> Administrative Templates -> Control Panel -> Personalization");
                Logger.Instance.WriteNormal("GaldaLia.LGPOAdministrativeTemplates.SetAdministrativeTemplates: Status of 'Enable Screen saver' is now -> 'Enabled'");
                // HKEY_CURRENT_USER maps to the User section in Key, so this setting and the next
                // two are written into the user part of the local GPO. These three use the String
                // kind, so "1" is stored as text.
                SetAdministrativeTemplatesAndLog(
                    "HKEY_CURRENT_USER\\Software\\Policies\\Microsoft\\Windows\\Control Panel\\Desktop",
                    "ScreenSaveActive",
                    "1",
                    RegistryValueKind.String,
                    "Enable Screen saver",
                    "Enabled");
            }

            // Enable screensaver lock and password protection
            {
                Logger.Instance.WriteNormal("GaldaLia.LGPOAdministrativeTemplates.SetAdministrativeTemplates: Status of 'Password protect the screen saver' is now -> 'Enabled'");
                SetAdministrativeTemplatesAndLog(
                    "HKEY_CURRENT_USER\\Software\\Policies\\Microsoft\\Windows\\Control Panel\\Desktop",
                    "ScreenSaverIsSecure",
                    "1",
                    RegistryValueKind.String,
                    "Password protect the screen saver",
                    "Enabled");
            }

            // Set screensaver lock time
            {
                Logger.Instance.WriteNormal("GaldaLia.LGPOAdministrativeTemplates.SetAdministrativeTemplates: Status of 'Screen saver timeout' is now -> '1800 seconds'");
                // 1800 seconds is 30 minutes, stored as the string "1800"; this is the seventh
                // call, so progress reaches 100 after it.
                SetAdministrativeTemplatesAndLog(
                    "HKEY_CURRENT_USER\\Software\\Policies\\Microsoft\\Windows\\Control Panel\\Desktop",
                    "ScreenSaveTimeOut",
                    "1800",
                    RegistryValueKind.String,
                    "Screen saver timeout",
                    "1800 seconds");
            }
        }

        /// <summary>
        ///     Describes Local Group Policy sections
        /// </summary>
        /// <remarks> https://msdn.microsoft.com/en-us/library/windows/desktop/bb773467%28v=vs.85%29.aspx </remarks>
        public enum GroupPolicySection : int
        {
            /// <summary>
            ///     The root node of the group policy object storage.
            /// </summary>
            Root = 0,

            /// <summary>
            ///     Represents the user configuration node of the group policy object storage.
            /// </summary>
            User = 1,

            /// <summary>
            ///     Represents the computer configuration node of the group policy storage.
            /// </summary>
            Machine = 2
        }

        /// <summary>
        ///     COM mapping
        /// </summary>
        [ComImport]
        [Guid("EA502723-A23D-11d1-A7D3-0000F87571E3")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface IGroupPolicyObject
        {
            /// <summary>
            /// Member order must match the native interface layout because COM calls go by slot
            /// position; callers in this class treat any nonzero return as failure.
            /// </summary>
            uint New([MarshalAs(UnmanagedType.LPWStr)] string domainName, [MarshalAs(UnmanagedType.LPWStr)] string displayName, uint flags);

            uint OpenDSGPO([MarshalAs(UnmanagedType.LPWStr)] string path, uint flags);

            /// <summary>
            /// flags is the bit set built by GroupPolicyObjectSettings.Flag.
            /// </summary>
            uint OpenLocalMachineGPO(uint flags);

            uint OpenRemoteMachineGPO([MarshalAs(UnmanagedType.LPWStr)] string computerName, uint flags);

            /// <summary>
            /// machine selects the machine part (true) or the user part (false); add is passed as
            /// true by Save.
            /// </summary>
            uint Save([MarshalAs(UnmanagedType.Bool)] bool machine, [MarshalAs(UnmanagedType.Bool)] bool add,
                [MarshalAs(UnmanagedType.LPStruct)] Guid extension, [MarshalAs(UnmanagedType.LPStruct)] Guid app);

            uint Delete();

            uint GetName([MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, int maxLength);

            uint GetDisplayName([MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, int maxLength);

            uint SetDisplayName([MarshalAs(UnmanagedType.LPWStr)] string name);

            uint GetPath([MarshalAs(UnmanagedType.LPWStr)] StringBuilder path, int maxPath);

            uint GetDSPath(uint section, [MarshalAs(UnmanagedType.LPWStr)] StringBuilder path, int maxPath);

            uint GetFileSysPath(uint section, [MarshalAs(UnmanagedType.LPWStr)] StringBuilder path, int maxPath);

            /// <summary>
            /// section takes a GroupPolicySection value cast to uint; GetRootRegistryKey wraps the
            /// returned handle in a RegistryKey.
            /// </summary>
            uint GetRegistryKey(uint section, out IntPtr key);

            uint GetOptions(out uint options);

            uint SetOptions(uint options, uint mask);

            uint GetType(out IntPtr gpoType);

            uint GetMachineName([MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, int maxLength);

            uint GetPropertySheetPages(out IntPtr pages);
        }

        /// <summary>
        ///     Represents the Group Policy object.
        /// </summary>
        /// <remarks>  https://msdn.microsoft.com/en-us/library/windows/desktop/bb773459%28v=vs.85%29.aspx </remarks>
        public abstract class GroupPolicyObject
        {
            /// <summary>
            ///     Extension GUID for the registry settings snapin
            /// </summary>
            private static readonly Guid RegistryExtension = new Guid("35378EAC-683F-11D2-A89A-00C04FBBCFA2");

            /// <summary>
            ///     Guid of GroupPolicyObject Implementation
            ///     https://msdn.microsoft.com/en-us/library/windows/desktop/dd372773%28v=vs.85%29.aspx#9
            /// </summary>
            private static readonly Guid LocalGuid =
                new Guid(GetAssemblyAttribute<GuidAttribute>(Assembly.GetExecutingAssembly()).Value);

            /// <summary>
            ///     The maximum length of large strings used throughout the implementation.
            /// </summary>
            protected const int MaxLength = 1024;

            /// <summary>
            ///     The underlying interface this class is represting.
            /// </summary>
            protected IGroupPolicyObject Instance;

            /// <summary>
            ///     Initializes a new instance of the GroupPolicyObject class with a new interface.
            /// </summary>
            internal GroupPolicyObject()
            {
                // Runs before any derived constructor body, so ComputerGroupPolicyObject can call
                // OpenLocalMachineGPO or OpenRemoteMachineGPO on Instance straight away.
                Instance = GetInstance();
            }

            /// <summary>
            ///     Retrieves the file system path to the given section of the GPO.
            /// </summary>
            public abstract string GetPathTo(GroupPolicySection section);

            /// <summary>
            ///     Saves changes made to the GPO
            /// </summary>
            public void Save()
            {
                // Make 2 seperate calls, one for saving the machine settings the other for user settings
                if (Instance.Save(true, true, RegistryExtension, LocalGuid) != 0)
                {
                    throw new Exception("Error saving machine settings");
                }

                // Reached only when the machine save returned 0; if that save fails, the user save
                // is not attempted. Both calls pass the same extension and assembly GUIDs.
                if (Instance.Save(false, true, RegistryExtension, LocalGuid) != 0)
                {
                    throw new Exception("Error saving user settings");
                }
            }

            /// <summary>
            ///     Attempts to delete the GPO. If this is successful the instance should be set to null.
            /// </summary>
            public void Delete()
            {
                // A nonzero result leaves Instance unchanged. After success Instance is null, so
                // any later member call on this object throws NullReferenceException.
                if (Instance.Delete() != 0)
                {
                    throw new Exception("Error deleting the GPO");
                }

                Instance = null;
            }

            /// <summary>
            /// https://msdn.microsoft.com/en-us/library/windows/desktop/dd372806%28v=vs.85%29.aspx
            /// </summary>
            public RegistryKey GetRootRegistryKey(GroupPolicySection section)
            {
                IntPtr ptr;
                // The section number is passed through unchanged, e.g. Machine = 2 and User = 1.
                if (Instance.GetRegistryKey((uint) section, out ptr) != 0)
                {
                    throw new Exception(String.Format("Unable to get section '{0}'",
                        Enum.GetName(typeof (GroupPolicySection), section)));
                }

                // ownsHandle = true makes the returned RegistryKey close the native key when
                // disposed, which is why callers wrap it in using.
                return RegistryKey.FromHandle(new SafeRegistryHandle(ptr, true), RegistryView.Default);
            }

            /// <summary>
            ///     Creates an instance of the IGroupPolicyObject COM class
            /// </summary>
            /// <returns> </returns>
            protected static IGroupPolicyObject GetInstance()
            {
                // Each call constructs a new COM object. The cast queries it for
                // IGroupPolicyObject and throws InvalidCastException if the interface is not
                // supported.
                return (IGroupPolicyObject) new GPClass();
            }

            /// <summary>
            ///     Gets an attribute on an assembly.
            /// </summary>
            /// <typeparam name="T"> The type of the attribute. </typeparam>
            /// <param name="assembly"> The assembly to inspect. </param>
            /// <returns> </returns>
            private static T GetAssemblyAttribute<T>(ICustomAttributeProvider assembly) where T : Attribute
            {
                // inherit is true, and only the first matching attribute is used.
                object[] attributes = assembly.GetCustomAttributes(typeof (T), true);
                if (attributes.Length == 0)
                {
                    // Callers get null when the assembly carries no such attribute.
                    return null;
                }

                return (T) attributes[0];
            }
        }

        /// <summary>
        ///     Describes the settings for loading the group policy object
        /// </summary>
        public class GroupPolicyObjectSettings
        {
            /// <summary>
            ///     Registry Flag in Flag Enums
            /// </summary>
            private const uint RegistryFlag = 0x1;

            /// <summary>
            ///     Read-Only Flag in Flag Enums
            /// </summary>
            private const uint ReadonlyFlag = 0x2;

            /// <summary>
            ///     Initializes a new instance of the GroupPolicyObjectSettings class.
            /// </summary>
            /// <param name="loadRegistryInfo"> if set to <c>true</c> [load registry information]. </param>
            public GroupPolicyObjectSettings(bool loadRegistryInfo = true, bool readOnly = false)
            {
                LoadRegistryInformation = loadRegistryInfo;
                Readonly = readOnly;
            }

            /// <summary>
            ///     Gets a value indicating whether [load registry information].
            /// </summary>
            /// <value> <c>true</c> if [load registry information]; otherwise, <c>false</c> . </value>
            public readonly bool LoadRegistryInformation;

            /// <summary>
            /// Adds the read-only bit to Flag when true.
            /// </summary>
            public readonly bool Readonly;

            /// <summary>
            /// Combines the two options into the flags passed to OpenLocalMachineGPO or
            /// OpenRemoteMachineGPO. The defaults give 0x1, read-only with registry loading gives
            /// 0x1 | 0x2 = 0x3, and both false gives 0.
            /// </summary>
            internal uint Flag
            {
                get
                {
                    uint flags = 0;
                    if (LoadRegistryInformation)
                    {
                        flags |= RegistryFlag;
                    }

                    if (Readonly)
                    {
                        flags |= ReadonlyFlag;
                    }

                    return flags;
                }
            }
        }

        /// <summary>
        /// Wraps a GPO opened on construction, either on this machine or on a named computer; both
        /// static helpers below always open a new local instance.
        /// </summary>
        public class ComputerGroupPolicyObject : GroupPolicyObject
        {
            /// <summary>
            /// Records which constructor opened the GPO; nothing in this class reads it.
            /// </summary>
            public readonly bool IsLocal;

            public ComputerGroupPolicyObject(GroupPolicyObjectSettings options = null)
            {
                // A null argument falls back to loading registry information writable, i.e. flag
                // 0x1.
                options = options ?? new GroupPolicyObjectSettings();
                if (Instance.OpenLocalMachineGPO(options.Flag) != 0)
                {
                    throw new Exception("Unable to open local machine GPO");
                }

                IsLocal = true;
            }

            public ComputerGroupPolicyObject(string computerName, GroupPolicyObjectSettings options = null)
            {
                options = options ?? new GroupPolicyObjectSettings();
                if (Instance.OpenRemoteMachineGPO(computerName, options.Flag) != 0)
                {
                    throw new Exception(String.Format("Unable to open GPO on remote machine '{0}'", computerName));
                }

                IsLocal = false;
            }

            #region Static Methods

            /// <summary>
            /// A null settingValue deletes the value; any other value is created or overwritten.
            /// The call blocks until the worker thread finishes and rethrows any exception it
            /// caught.
            /// </summary>
            public static void SetPolicySetting(string registryInformation, string settingValue, RegistryValueKind registryValueKind)
            {
                GroupPolicySection section;
                string value;
                // The 'path!valueName' string is parsed before the thread starts, so a malformed
                // string fails on the calling thread.
                string key = Key(registryInformation, out value, out section);

                // Exceptions of the background thread are propagated to this thread
                Exception exception = null;

                // Start a background thread (with STA for OpenLocalMachineGPO())
                var thread = new Thread(() =>
                {
                    try
                    {
                        // A fresh GPO is opened on every call, so each setting is a separate
                        // open-write-save cycle.
                        var gpo = new ComputerGroupPolicyObject();
                        // section picks the machine or user root key of the GPO's registry data;
                        // key is a path relative to that root.
                        using (RegistryKey root = gpo.GetRootRegistryKey(section))
                        {
                            if (settingValue == null)
                            {
                                // Delete part
                                using (RegistryKey subKey = root.OpenSubKey(key, true))
                                {
                                    // When the subkey does not exist, nothing is deleted and
                                    // nothing is thrown; Save still runs.
                                    if (subKey != null)
                                    {
                                        subKey.DeleteValue(value);
                                    }
                                }
                            }
                            else
                            {
                                // Set part
                                using (RegistryKey subKey = root.CreateSubKey(key))
                                {
                                    // CreateSubKey opens the key if it is present or creates it
                                    // with any missing parents, so subKey is non-null here.
                                    subKey.SetValue(value, settingValue, registryValueKind);
                                }
                            }
                        }

                        // Changes made through the root key reach the stored policy only once Save
                        // runs; Save also runs after a delete.
                        gpo.Save();
                    }
                    catch (Exception ex)
                    {
                        // Save exception to propagate it on main thread.
                        exception = ex;
                    }
                });
                // The apartment state must be set before Start; the COM object is created and used
                // only on this thread.
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                // Join waits for the worker, so the captured exception and result are complete
                // when read afterwards.
                thread.Join();

                // Propagate the exception
                if (exception != null)
                {
                    // Rethrowing the captured object moves the failure to the caller, and its
                    // stack trace restarts at this point.
                    throw exception;
                }
            }

            /// <summary>
            /// Reads through the GPO's own registry data on the same kind of STA worker thread and
            /// never calls Save. It returns null when the subkey or the value is missing, because
            /// RegistryKey.GetValue returns null for an absent name.
            /// </summary>
            public static object GetPolicySetting(string registryInformation)
            {
                GroupPolicySection section;
                string value;
                string key = Key(registryInformation, out value, out section);

                object result = null;

                // Exceptions of the background thread are propagated to this thread
                Exception exception = null;

                // Start a background thread (with STA for OpenLocalMachineGPO())
                var thread = new Thread(() =>
                {
                    try
                    {
                        var gpo = new ComputerGroupPolicyObject();
                        using (RegistryKey root = gpo.GetRootRegistryKey(section))
                        {
                            using (RegistryKey subKey = root.OpenSubKey(key, true))
                            {
                                if (subKey == null)
                                {
                                    result = null;
                                    // This return leaves only the lambda; the outer method still
                                    // joins and returns result.
                                    return;
                                }

                                result = subKey.GetValue(value);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        exception = ex;
                    }
                });

                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                thread.Join();

                if (exception != null)
                {
                    throw exception;
                }

                return result;
            }

            /// <summary>
            /// Splits 'hive\\path!valueName'. Example:
            /// 'HKEY_LOCAL_MACHINE\\Software\\Policies\\Microsoft\\Windows\\Explorer!NoAutoplayfornonVolume'
            /// gives topLevel 'HKEY_LOCAL_MACHINE', the returned key
            /// 'Software\\Policies\\Microsoft\\Windows\\Explorer', value 'NoAutoplayfornonVolume'
            /// and section Machine.
            /// </summary>
            private static string Key(string registryInformation, out string value, out GroupPolicySection section)
            {
                string[] tmp = registryInformation.Split('!');
                string key = tmp[0];
                // Everything before the first backslash is the hive name; the input needs at least
                // one backslash and one '!' for these steps to succeed.
                string topLevel = key.Substring(0, key.IndexOf('\\'));
                key = key.Substring(key.IndexOf('\\') + 1);
                // Only the text between the first and second '!' is used as the value name.
                value = tmp[1];

                if (topLevel.Equals("HKLM", StringComparison.OrdinalIgnoreCase) ||
                    topLevel.Equals("HKEY_LOCAL_MACHINE", StringComparison.OrdinalIgnoreCase))
                {
                    section = GroupPolicySection.Machine;
                }
                else
                {
                    // Any hive other than HKLM or HKEY_LOCAL_MACHINE (compared case-insensitively)
                    // maps to User, so HKEY_CURRENT_USER lands in the user part of the GPO.
                    section = GroupPolicySection.User;
                }

                return key;
            }
            #endregion


            /// <summary>
            /// Fills a 1024-character buffer with the file system folder for the section and throws
            /// on a nonzero result.
            /// </summary>
            public override string GetPathTo(GroupPolicySection section)
            {
                var path = new StringBuilder(MaxLength);
                if (Instance.GetFileSysPath((uint) section, path, MaxLength) != 0)
                {
                    throw new Exception(String.Format("Unable to retrieve path to section '{0}'",
                        Enum.GetName(typeof (GroupPolicySection), section)));
                }

                return path.ToString();
            }
        }
    }
}
