using System;

namespace GaldaLia
{
    /// <summary>
    /// What CExeManager.StartExe needs beyond its arguments.
    /// </summary>
    public class Definitions
    {
        /// <summary>
        /// How long to wait for the started program, in milliseconds; zero or less waits without
        /// limit.
        /// </summary>
        public int Timeout { get; set; } = 600000;
    }
}
