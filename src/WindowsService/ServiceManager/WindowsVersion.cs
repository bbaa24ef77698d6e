using System;
using Version = Intel.SBA.Utils.Version;

namespace Intel.SBA.ServiceManager.Common
{
    public static class WindowsVersion
    {
        /// <summary>
        /// The running OS version, major.minor.
        /// </summary>
        public static Version Version
        {
            get { return new Version(Environment.OSVersion.Version.Major + "." + Environment.OSVersion.Version.Minor); }
        }

        public static bool IsOSUpgraded { get; set; }
    }
}
