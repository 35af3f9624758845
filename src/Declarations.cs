using System;

namespace GaldaLia
{
    /// <summary>
    /// Paths shared by the logger and the secedit calls. The secedit working files are passed to
    /// secedit.exe unquoted, so they stay in the log root, whose path has no spaces.
    /// </summary>
    public static class Declarations
    {
        /// <summary>
        /// The log root; the logger writes &lt;root&gt;\GaldaLia\GaldaLia.log and secedit its own logs here.
        /// </summary>
        public static readonly string GartevoLogPath =
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Ixdalin\VMS\Log";

        public static readonly string SeceditPath =
            Environment.ExpandEnvironmentVariables(@"%SystemRoot%\System32\secedit.exe");

        public static readonly string SecpolPath = GartevoLogPath + @"\secpol.inf";
        public static readonly string SecpolExportPath = GartevoLogPath + @"\secpol.export.inf";
        public static readonly string SecpolExportLogPath = GartevoLogPath + @"\secpol.export.log";
        public static readonly string SecpolChangedPath = GartevoLogPath + @"\secpol.changed.inf";
        public static readonly string LocalSdbPath = GartevoLogPath + @"\secpol.local.sdb";
    }
}
