using System;
using System.ComponentModel.Composition;
using Intel.SBA.Common.Contracts;
using System.ServiceProcess;

namespace Intel.SBA.WindowsService
{
    // This class is used when we run in a Windows Service environment,
    // all we have to do is start our service host!
    [Export("RunableWindowsService", typeof(RunableWindowsService))]
    internal class RunableWindowsService : IRunable
    {
        [Import(typeof(ServiceBase))]
        public ServiceBase ServiceHost { get; set; }
    
        /// <summary>
        /// ServiceBase.Run blocks until the service control manager ends the service. If no
        /// ServiceBase was exported, startup throws.
        /// </summary>
        public void Run()
        {
            ServiceBase serviceContainer = this.ServiceHost;
            if (serviceContainer != null)
            {
                ServiceBase.Run(serviceContainer);
            }
            else
            {
                throw new ApplicationException("Unable to location a Windows Service host.");
            }
        }
    }
}
