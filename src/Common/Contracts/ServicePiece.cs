using System.ServiceProcess;

namespace Intel.SBA.Common.Contracts
{
    /// <summary>
    /// One part of the service, started and stopped by the service host, which also passes power
    /// and shutdown events on to it.
    /// </summary>
    public abstract class ServicePiece
    {
        public abstract void Start();

        public abstract void Stop();

        public virtual void Shutdown()
        {
        }

        public virtual void OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
        }
    }
}
