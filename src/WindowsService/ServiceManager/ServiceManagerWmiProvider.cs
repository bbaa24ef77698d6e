using System.ComponentModel.Composition;
using System.Management.Instrumentation;
using Intel.SBA.Common;
using Intel.SBA.Common.Contracts;

namespace Intel.SBA.ServiceManager.Service
{
    /// <summary>
    /// Publishes the ServiceManager's WMI instance while the service runs.
    /// </summary>
    [Export(typeof(IWmiProvider))]
    internal class ServiceManagerWmiProvider : IWmiProvider
    {
        private ServiceManagerInstance _instance;

        public string Name
        {
            get { return "ServiceManager"; }
        }

        public void Register()
        {
            _instance = new ServiceManagerInstance();
            Instrumentation.Publish(_instance);
        }

        public void Unregister()
        {
            Instrumentation.Revoke(_instance);
        }
    }

    /// <summary>
    /// WMI creates no parts, so the instance takes its ServiceManager from the service's container.
    /// </summary>
    [InstrumentationClass(InstrumentationType.Instance)]
    public class ServiceManagerInstance
    {
        [Import]
        private ServiceManager _serviceManager;

        public ServiceManagerInstance()
        {
            MefWmiAdapter.SatisfyImportsOnce(this);
        }

        public bool IsServiceReady
        {
            get { return _serviceManager.IsServiceReady; }
        }
    }
}
