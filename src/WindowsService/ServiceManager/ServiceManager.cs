using System.ComponentModel.Composition;
using System.Management.Instrumentation;
using Intel.SBA.Common.Contracts;
using Intel.SBA.Utils;
using Intel.SBA.WindowsService;
using Microsoft.Win32;
using Version = Intel.SBA.Utils.Version;

[assembly: Instrumented("root/SBA")]

namespace Intel.SBA.ServiceManager.Service
{
    /// <summary>
    /// Started before every other piece. It tells whether the service is ready, and records the
    /// product version under HKLM\SOFTWARE\Intel\SBA so that the next start notices an upgrade.
    /// </summary>
    [Service("ServiceManager")]
    [Export]
    public class ServiceManager : ServicePiece
    {
        private const string SbaKey = @"SOFTWARE\Intel\SBA";
        private static readonly Version CurrentVersion = new Version(typeof(ServiceManager).Assembly.GetName().Version.ToString());

        [Import]
        private ILogger _logger;

        /// <summary>
        /// The product version of the last run when it is lower than this one, else null.
        /// </summary>
        public static Version UpgradedFromVersion { get; private set; }

        public bool IsServiceReady { get; private set; }

        public static void StartCheckUpgrade()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(SbaKey))
            {
                object recorded = key == null ? null : key.GetValue("Version");
                Version lastRun = recorded == null ? null : new Version(recorded.ToString());
                UpgradedFromVersion = lastRun != null && lastRun < CurrentVersion ? lastRun : null;
            }
        }

        public static void EndCheckUpgrade()
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(SbaKey))
            {
                key.SetValue("Version", CurrentVersion.ToString());
            }
        }

        public void SetServiceReady(bool isReady)
        {
            IsServiceReady = isReady;
            _logger.SupportInfo("Service ready: " + isReady);
        }

        public override void Start()
        {
            IsServiceReady = false;
        }

        public override void Stop()
        {
            IsServiceReady = false;
        }
    }
}
