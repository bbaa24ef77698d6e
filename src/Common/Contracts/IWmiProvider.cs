namespace Intel.SBA.Common.Contracts
{
    /// <summary>
    /// Publishes a piece's WMI instances while the service runs.
    /// </summary>
    public interface IWmiProvider
    {
        string Name { get; }

        void Register();
        void Unregister();
    }
}
