/*
 * Contract for the object that starts, stops and shuts down the service pieces and forwards power
 * events to them.
 */
using System.Collections.Generic;
using System.ServiceProcess;
using Intel.SBA.Common.Contracts;

namespace Intel.SBA.WindowsService
{
    interface IServiceHost
    {
        IEnumerable<ServicePiece> Services { get; set; }

        void Start();
        void Stop();
        bool OnPowerEvent(PowerBroadcastStatus powerStatus);
        void Shutdown();
    }
}
