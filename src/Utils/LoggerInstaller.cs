using System.Configuration.Install;
using System.Diagnostics;
using Intel.SBA.Common;

namespace Intel.SBA.Utils
{
    /// <summary>
    /// Installs the service's event-log source.
    /// </summary>
    public class LoggerInstaller : Installer
    {
        public LoggerInstaller()
        {
            Installers.Add(new EventLogInstaller { Source = SbaServiceController.ServiceName, Log = "Application" });
        }
    }
}
