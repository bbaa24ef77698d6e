using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.ServiceProcess;

namespace Intel.SBA.Utils
{
    public static class ServiceHelper
    {
        private const int SERVICE_CONFIG_REQUIRED_PRIVILEGES_INFO = 6;

        /// <summary>
        /// The privileges the service's pieces use; the service's token holds only these.
        /// </summary>
        private static readonly string[] RequiredPrivileges =
            {
                "SeChangeNotifyPrivilege", "SeImpersonatePrivilege", "SeCreateGlobalPrivilege",
                "SeBackupPrivilege", "SeRestorePrivilege", "SeShutdownPrivilege"
            };

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SERVICE_REQUIRED_PRIVILEGES_INFO
        {
            // A multi-string: names separated by and ending in a null character.
            public string PmszRequiredPrivileges;
        }

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool ChangeServiceConfig2(SafeHandle hService, int dwInfoLevel, ref SERVICE_REQUIRED_PRIVILEGES_INFO lpInfo);

        public static void SetAccountPrivliges(ServiceController service)
        {
            var info = new SERVICE_REQUIRED_PRIVILEGES_INFO { PmszRequiredPrivileges = String.Join("\0", RequiredPrivileges) + "\0" };
            if (!ChangeServiceConfig2(service.ServiceHandle, SERVICE_CONFIG_REQUIRED_PRIVILEGES_INFO, ref info))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
        }
    }
}
