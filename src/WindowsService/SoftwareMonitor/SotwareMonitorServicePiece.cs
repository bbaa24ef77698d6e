using System.ComponentModel.Composition;
using Intel.SBA.Common.Contracts;
using Intel.SBA.Utils;
using Intel.SBA.WindowsService;
using Microsoft.Win32;

namespace Intel.SBA.SoftwareMonitor.Service
{
    /// <summary>
    /// Reports the installed software, the Uninstall entries' DisplayName and DisplayVersion, as
    /// support info.
    /// </summary>
    [Service("SoftwareMonitor")]
    internal class SotwareMonitorServicePiece : ServicePiece
    {
        private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

        [Import]
        private ILogger _logger;

        public override void Start()
        {
            using (RegistryKey uninstall = Registry.LocalMachine.OpenSubKey(UninstallKey))
            {
                if (uninstall == null)
                {
                    return;
                }
                foreach (string entryName in uninstall.GetSubKeyNames())
                {
                    using (RegistryKey entry = uninstall.OpenSubKey(entryName))
                    {
                        object displayName = entry.GetValue("DisplayName");
                        if (displayName != null)
                        {
                            _logger.SupportInfo("Installed software: " + displayName + " " + entry.GetValue("DisplayVersion"));
                        }
                    }
                }
            }
        }

        public override void Stop()
        {
        }
    }
}
